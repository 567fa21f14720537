// Stand-in for the thunderLink script of the Xunlei (Thunder) desktop download manager: index.html
// loads it, and "Download with Xunlei" hands it the selected files. That program can't be had here,
// so newTask({ version, batchName?, urlList: [{ url, name, size }] }) starts a browser download of
// each URL instead. The stand-in server serves this file at /thunder-link.js.
(function () {
    'use strict';

    window.thunderLink = {
        newTask(task) {
            ((task && task.urlList) || []).forEach((item) => {
                const link = document.createElement('a');
                link.href = item.url;
                link.download = item.name || '';
                link.style.display = 'none';
                document.body.appendChild(link);
                link.click();
                link.remove();
            });
        }
    };
})();
