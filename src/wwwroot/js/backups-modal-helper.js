// Loaded by the Backups page. While one of its modals is open (.backups-modal-backdrop) the page
// behind does not scroll, and Escape closes the modal through its backdrop's click handler.
(function () {
    'use strict';
    if (window.backupsModalHelper) return;

    const openBackdrop = () => document.querySelector('.backups-modal-backdrop');
    const sync = () => document.body.classList.toggle('backups-modal-open', !!openBackdrop());

    window.backupsModalHelper = new MutationObserver(sync);
    window.backupsModalHelper.observe(document.body, { childList: true, subtree: true });
    document.addEventListener('keydown', (e) => {
        const backdrop = e.key === 'Escape' && openBackdrop();
        if (backdrop) backdrop.click();
    });
    sync();
})();
