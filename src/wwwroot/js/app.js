// App-wide helpers called from the C# side: settings, theme, window size and mobile state,
// sidebar and navigation-tree splitters, clipboard, scrolling and small DOM helpers.
(function () {
    'use strict';

    const ignore = () => { };
    const media = (query) => !!(window.matchMedia && window.matchMedia(query).matches);

    // Settings kept in localStorage. "culture" and "theme" are the keys the C# fallbacks read.
    window.settingsHelpers = {
        getLanguage: () => localStorage.getItem('culture'),
        saveLanguage: (culture) => localStorage.setItem('culture', culture),
        getTheme: () => localStorage.getItem('theme'),
        saveTheme: (theme) => localStorage.setItem('theme', theme)
    };

    // data-theme on <html> carries "light", "dark" or (when MainLayout writes it) "auto"; the
    // stylesheet reads it. data-bs-theme follows it with the resolved value for Bootstrap.
    window.themeManager = {
        detectSystemDarkMode: () => media('(prefers-color-scheme: dark)'),
        resolve(theme) {
            return theme === 'light' || theme === 'dark' ? theme : (this.detectSystemDarkMode() ? 'dark' : 'light');
        },
        setTheme(theme) {
            document.documentElement.setAttribute('data-theme', this.resolve(theme));
        }
    };

    const root = document.documentElement;
    const syncBootstrapTheme = () => root.setAttribute('data-bs-theme', themeManager.resolve(root.getAttribute('data-theme')));
    new MutationObserver(syncBootstrapTheme).observe(root, { attributes: true, attributeFilter: ['data-theme'] });
    themeManager.setTheme(localStorage.getItem('theme') || 'auto');
    syncBootstrapTheme();
    if (window.matchMedia) {
        window.matchMedia('(prefers-color-scheme: dark)').addEventListener('change', () => {
            const stored = localStorage.getItem('theme') || 'auto';
            if (stored === 'auto') themeManager.setTheme('auto');
            syncBootstrapTheme();
        });
    }

    // Window resize reports to MainLayout.OnWindowResize.
    let resizeRef = null;
    let resizeTimer = 0;
    function onWindowResize() {
        clearTimeout(resizeTimer);
        resizeTimer = setTimeout(() => {
            if (resizeRef) resizeRef.invokeMethodAsync('OnWindowResize').catch(ignore);
        }, 150);
    }
    window.blazorCulture = {
        addResizeListener(dotNetRef) {
            resizeRef = dotNetRef;
            window.removeEventListener('resize', onWindowResize);
            window.addEventListener('resize', onWindowResize);
        },
        removeResizeListener() {
            window.removeEventListener('resize', onWindowResize);
            resizeRef = null;
        },
        matchMedia: (query) => media(query)
    };

    // Mobile state: a narrow window or a phone/tablet browser. A change is announced to the
    // static Files.UpdateMobileDetection.
    let lastMobile = null;
    window.mobileDetection = {
        isMobile: () => window.innerWidth <= 768 || /Android|iPhone|iPad|iPod|Mobile/i.test(navigator.userAgent),
        init() {
            if (lastMobile !== null) return;
            lastMobile = this.isMobile();
            window.addEventListener('resize', () => {
                const now = this.isMobile();
                if (now === lastMobile) return;
                lastMobile = now;
                if (window.DotNet) DotNet.invokeMethodAsync('CloudDriveModern', 'UpdateMobileDetection').catch(ignore);
            });
        }
    };

    const pointOf = (e) => (e.touches && e.touches.length ? e.touches[0] : e);

    // Drag of the sidebar splitter: reports the new width to MainLayout.OnSidebarResize once per
    // frame, then OnSidebarResizeEnd. MainLayout makes a new reference per drag, released here.
    window.sidebarResizer = {
        startDrag(dotNetRef, startX, startWidth) {
            let frame = 0;
            let x = startX;
            const move = (e) => {
                x = pointOf(e).clientX;
                if (e.cancelable) e.preventDefault();
                if (!frame) frame = requestAnimationFrame(() => {
                    frame = 0;
                    dotNetRef.invokeMethodAsync('OnSidebarResize', Math.round(startWidth + x - startX)).catch(ignore);
                });
            };
            const end = () => {
                document.removeEventListener('mousemove', move);
                document.removeEventListener('touchmove', move);
                document.removeEventListener('mouseup', end);
                document.removeEventListener('touchend', end);
                document.removeEventListener('touchcancel', end);
                if (frame) cancelAnimationFrame(frame);
                dotNetRef.invokeMethodAsync('OnSidebarResizeEnd').catch(ignore).finally(() => dotNetRef.dispose());
            };
            document.addEventListener('mousemove', move);
            document.addEventListener('touchmove', move, { passive: false });
            document.addEventListener('mouseup', end);
            document.addEventListener('touchend', end);
            document.addEventListener('touchcancel', end);
        }
    };

    // Splitter between the folder tree and the menu in NavMenu. NavMenu.StartResize turns the
    // drag on (startSplitterResize); moves go to OnMouseMove (mouse) or Resize (touch), and the
    // release to StopResize, which calls stopSplitterResize.
    let navRef = null;
    let navResizing = false;
    let navFrame = 0;
    function navMove(e) {
        if (!navResizing || !navRef) return;
        const touch = !!e.touches;
        const y = pointOf(e).clientY;
        if (touch && e.cancelable) e.preventDefault();
        if (navFrame) return;
        navFrame = requestAnimationFrame(() => {
            navFrame = 0;
            if (navRef && navResizing) {
                (touch ? navRef.invokeMethodAsync('Resize', y) : navRef.invokeMethodAsync('OnMouseMove', Math.round(y))).catch(ignore);
            }
        });
    }
    function navUp() {
        if (!navResizing || !navRef) return;
        navResizing = false;
        navRef.invokeMethodAsync('StopResize').catch(ignore);
    }
    function navListeners(add) {
        const method = add ? 'addEventListener' : 'removeEventListener';
        document[method]('mousemove', navMove);
        document[method]('touchmove', navMove, { passive: false });
        document[method]('mouseup', navUp);
        document[method]('touchend', navUp);
    }
    window.addGlobalMouseEvents = (dotNetRef) => {
        if (navRef && navRef !== dotNetRef) navRef.dispose();
        navRef = dotNetRef;
        navListeners(false);
        navListeners(true);
    };
    window.startSplitterResize = () => {
        navResizing = true;
        document.body.classList.add('splitter-resizing');
    };
    window.stopSplitterResize = () => {
        navResizing = false;
        document.body.classList.remove('splitter-resizing');
    };
    window.cleanupSplitterEvents = () => {
        navListeners(false);
        window.stopSplitterResize();
        navRef = null;
    };

    window.setCSSCustomProperty = (name, value) => root.style.setProperty(name, value);

    window.copyToClipboard = async (text) => {
        if (navigator.clipboard && window.isSecureContext) {
            await navigator.clipboard.writeText(text);
            return;
        }
        // Plain-http pages have no clipboard API; a selected textarea and execCommand still work.
        const area = document.createElement('textarea');
        area.value = text;
        area.setAttribute('readonly', '');
        area.style.position = 'fixed';
        area.style.opacity = '0';
        document.body.appendChild(area);
        area.select();
        try { document.execCommand('copy'); } finally { area.remove(); }
    };

    // Drops the browser's cached copies of the app (Cache Storage and service workers), then
    // reloads so the newest files are fetched.
    window.blazorClearCacheAndReload = async () => {
        try {
            if (window.caches) {
                for (const key of await caches.keys()) await caches.delete(key);
            }
            if (navigator.serviceWorker) {
                for (const reg of await navigator.serviceWorker.getRegistrations()) await reg.unregister();
            }
        } catch (e) {
            console.warn('Cache clear failed', e);
        }
        location.reload();
    };

    window.resetPageScroll = () => {
        window.scrollTo(0, 0);
        document.querySelectorAll('.app-content, .content-body').forEach((el) => { el.scrollTop = 0; });
    };
    // Waits for the new view to render before resetting.
    window.resetPageScrollDelayed = () => new Promise((resolve) => {
        setTimeout(() => requestAnimationFrame(() => { window.resetPageScroll(); resolve(); }), 50);
    });

    window.setCheckboxIndeterminate = (element, value) => {
        if (element) element.indeterminate = !!value;
    };
})();
