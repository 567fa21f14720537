// Helpers of the Files page and the folder tree: the tiled (waterfall) layout, video thumbnails,
// tree scrolling, breadcrumb observers, the properties-panel splitter, header overflow, scroll
// resets, files dropped for upload and drag data.
(function () {
    'use strict';

    const ignore = () => { };
    const pointOf = (e) => (e.touches && e.touches.length ? e.touches[0] : e);
    const cssEscape = (s) => (window.CSS && CSS.escape ? CSS.escape(s) : String(s).replace(/["\\]/g, '\\$&'));

    // ---- Tiled (waterfall) layout ------------------------------------------------------------
    // The container becomes a grid of equal columns (width within minWidth..maxWidth). Each
    // item spans as many 4px rows as its height needs, so cards of different heights pack like
    // a masonry wall while keeping their order left to right.
    const ROW = 4;
    const GAP = 12;
    const layouts = new Map();

    function scheduleLayout(state) {
        if (state.frame) return;
        state.frame = requestAnimationFrame(() => { state.frame = 0; applyLayout(state); });
    }

    function applyLayout(state) {
        const el = document.querySelector(state.selector);
        if (!el) return false;
        const o = state.options;
        const width = el.clientWidth;
        let cols = Math.max(1, Math.floor((width + GAP) / (o.width + GAP)));
        let colWidth = (width - GAP * (cols - 1)) / cols;
        if (colWidth < o.minWidth && cols > 1) {
            cols -= 1;
            colWidth = (width - GAP * (cols - 1)) / cols;
        }
        colWidth = Math.max(Math.min(colWidth, o.maxWidth), Math.min(o.minWidth, width));
        state.columns = cols;
        el.style.display = 'grid';
        el.style.gridTemplateColumns = `repeat(${cols}, ${Math.floor(colWidth)}px)`;
        el.style.gridAutoRows = ROW + 'px';
        el.style.columnGap = GAP + 'px';
        el.style.rowGap = '0px';
        el.style.justifyContent = o.align === 'left' ? 'start' : o.align === 'right' ? 'end' : 'center';
        el.querySelectorAll(o.selector).forEach((item) => {
            item.style.alignSelf = 'start';
            const height = item.getBoundingClientRect().height || o.fixHeight;
            item.style.gridRowEnd = 'span ' + Math.max(1, Math.ceil((height + GAP) / ROW));
        });
        return true;
    }

    window.waterfallHelper = {
        initializeLayout(selector, options) {
            this.cleanup(selector);
            const el = document.querySelector(selector);
            if (!el) return false;
            const o = Object.assign({ width: 280, minWidth: 220, maxWidth: 340, align: 'center', fixHeight: 160, selector: '.waterfall-item' }, options || {});
            const state = { selector, options: o, columns: 1, frame: 0 };
            state.resize = new ResizeObserver(() => scheduleLayout(state));
            state.resize.observe(el);
            state.mutation = new MutationObserver(() => scheduleLayout(state));
            state.mutation.observe(el, { childList: true, subtree: true });
            state.onLoad = () => scheduleLayout(state);
            el.addEventListener('load', state.onLoad, true);
            el.addEventListener('loadeddata', state.onLoad, true);
            state.element = el;
            layouts.set(selector, state);
            return applyLayout(state);
        },
        refreshLayout(selector) {
            const state = layouts.get(selector);
            if (state) applyLayout(state);
        },
        updateSize(selector, width) {
            const state = layouts.get(selector);
            if (!state) return;
            state.options.width = width;
            state.options.minWidth = Math.max(60, width - 60);
            state.options.maxWidth = width + 60;
            applyLayout(state);
        },
        getColumnCount(selector) {
            const state = layouts.get(selector);
            if (state) return state.columns;
            const el = document.querySelector(selector);
            return el ? Math.max(1, Math.floor(el.clientWidth / 280)) : 0;
        },
        cleanup(selector) {
            const state = layouts.get(selector);
            if (!state) return;
            layouts.delete(selector);
            state.resize.disconnect();
            state.mutation.disconnect();
            if (state.frame) cancelAnimationFrame(state.frame);
            const el = state.element;
            el.removeEventListener('load', state.onLoad, true);
            el.removeEventListener('loadeddata', state.onLoad, true);
            ['display', 'gridTemplateColumns', 'gridAutoRows', 'columnGap', 'rowGap', 'justifyContent'].forEach((p) => { el.style[p] = ''; });
            el.querySelectorAll(state.options.selector).forEach((item) => { item.style.gridRowEnd = ''; item.style.alignSelf = ''; });
        }
    };
    // Files.Dispose tears down every layout through this name.
    window.waterfallLayout = {
        cleanup: () => Array.from(layouts.keys()).forEach((s) => window.waterfallHelper.cleanup(s))
    };

    // Card sizes of the tiled view. The chosen size is kept under "files.waterfallSize".
    window.waterfallSizeHelpers = {
        sizePresets: { S: { width: 200 }, M: { width: 280 }, L: { width: 380 } },
        initializeSize() {
            const size = localStorage.getItem('files.waterfallSize');
            return size && this.sizePresets[size] ? size : null;
        }
    };

    // ---- Video thumbnails ----------------------------------------------------------------------
    // Queued per element id. Each task asks Files.GenerateVideoThumbnailAsync (after
    // Files.IsVideoTypeSupportedAsync when checkSupport is set) for a data URL and shows it on
    // the element: as src of an <img>, poster of a <video>, or background of anything else.
    const thumbQueue = [];
    let thumbRunning = 0;
    let thumbGeneration = 0;

    function showThumbnail(elementId, url) {
        const el = document.getElementById(elementId);
        if (!el || !url) return;
        if (el.tagName === 'IMG') el.src = url;
        else if (el.tagName === 'VIDEO') el.poster = url;
        else {
            el.style.backgroundImage = `url("${url}")`;
            el.style.backgroundSize = 'cover';
            el.style.backgroundPosition = 'center';
        }
        el.classList.add('has-thumbnail');
    }

    async function runThumbnail(task, generation) {
        try {
            if (task.checkSupport && !(await task.dotNetRef.invokeMethodAsync('IsVideoTypeSupportedAsync', task.path))) return;
            const url = await task.dotNetRef.invokeMethodAsync('GenerateVideoThumbnailAsync', task.path);
            if (generation === thumbGeneration) showThumbnail(task.elementId, url);
        } catch (e) {
            console.warn('Video thumbnail failed for ' + task.name, e);
        }
    }

    function pumpThumbnails() {
        while (thumbRunning < 2 && thumbQueue.length) {
            const task = thumbQueue.shift();
            const generation = thumbGeneration;
            thumbRunning++;
            runThumbnail(task, generation).finally(() => { thumbRunning--; pumpThumbnails(); });
        }
    }

    function queueThumbnail(first, elementId, path, name, checkSupport, priority, dotNetRef) {
        const old = thumbQueue.findIndex((t) => t.elementId === elementId);
        if (old >= 0) thumbQueue.splice(old, 1);
        const task = { elementId, path, name, checkSupport, priority: priority || 0, dotNetRef };
        if (first) thumbQueue.unshift(task); else thumbQueue.push(task);
        pumpThumbnails();
    }

    window.videoThumbnailHelper = {
        queueThumbnailGeneration: (...args) => queueThumbnail(false, ...args),
        queueThumbnailGenerationPriority: (...args) => queueThumbnail(true, ...args),
        cancelAllTasks() {
            thumbQueue.length = 0;
            thumbGeneration++;
        },
        // Draws the frame at `seconds` (or the middle of a shorter video) into a JPEG data URL;
        // null when the video cannot be loaded within 15 seconds.
        generateThumbnail(url, seconds) {
            return new Promise((resolve) => {
                const video = document.createElement('video');
                let done = false;
                const finish = (value) => {
                    if (done) return;
                    done = true;
                    clearTimeout(timer);
                    video.removeAttribute('src');
                    video.load();
                    resolve(value);
                };
                const timer = setTimeout(() => finish(null), 15000);
                video.muted = true;
                video.preload = 'metadata';
                video.crossOrigin = 'anonymous';
                video.onloadedmetadata = () => {
                    video.currentTime = Math.min(seconds || 1, (video.duration || 2) / 2);
                };
                video.onseeked = () => {
                    try {
                        const scale = Math.min(1, 320 / (video.videoWidth || 320));
                        const canvas = document.createElement('canvas');
                        canvas.width = Math.max(1, Math.round(video.videoWidth * scale));
                        canvas.height = Math.max(1, Math.round(video.videoHeight * scale));
                        canvas.getContext('2d').drawImage(video, 0, 0, canvas.width, canvas.height);
                        finish(canvas.toDataURL('image/jpeg', 0.7));
                    } catch (e) {
                        finish(null);
                    }
                };
                video.onerror = () => finish(null);
                video.src = url;
            });
        },
        isElementInViewport(elementId) {
            const el = document.getElementById(elementId);
            if (!el) return false;
            const r = el.getBoundingClientRect();
            return r.bottom > 0 && r.right > 0 && r.top < window.innerHeight && r.left < window.innerWidth && r.width > 0;
        },
        isVideoTypeSupported(url) {
            const ext = (String(url).split('?')[0].split('.').pop() || '').toLowerCase();
            const types = { mp4: 'video/mp4', m4v: 'video/mp4', mov: 'video/quicktime', webm: 'video/webm', mkv: 'video/x-matroska', ogv: 'video/ogg', avi: 'video/x-msvideo' };
            const type = types[ext];
            return !!type && document.createElement('video').canPlayType(type) !== '';
        }
    };

    // ---- Folder tree -------------------------------------------------------------------------
    // Tree rows carry data-path. findNodeElement returns that path (not the element itself, whose
    // expando properties do not serialise) for scrollToElement to look up again.
    const treeScroller = () => document.querySelector('.tree-view-container') || document.querySelector('.tree-content');
    const treeRow = (container, path) => (container || document).querySelector(`.tree-node-content[data-path="${cssEscape(path)}"]`);

    window.treeViewHelpers = {
        getScrollTop() {
            const el = treeScroller();
            return el ? el.scrollTop : 0;
        },
        restoreScrollTop(top) {
            const el = treeScroller();
            if (!el) return false;
            el.scrollTop = top;
            return true;
        },
        findNodeElement(container, path) {
            return treeRow(container, path) ? path : null;
        },
        isElementVisible(container, path) {
            const row = treeRow(container, path);
            const scroller = treeScroller();
            if (!row || !scroller) return false;
            const r = row.getBoundingClientRect();
            const s = scroller.getBoundingClientRect();
            return r.height > 0 && r.top >= s.top && r.bottom <= s.bottom;
        },
        scrollToElement(container, path) {
            const row = treeRow(container, path);
            const scroller = treeScroller();
            if (!row || !scroller) return;
            const r = row.getBoundingClientRect();
            const s = scroller.getBoundingClientRect();
            scroller.scrollTop += r.top - s.top - (s.height - r.height) / 2;
        },
        scrollIntoViewFallback(path) {
            const row = treeRow(document, path);
            if (row) row.scrollIntoView({ block: 'center', behavior: 'auto' });
        }
    };

    // Drops on a tree node go to Files.HandleTreeNodeDrop. The Files page registers itself here
    // with filesPageInstance.init(its DotNetObjectReference) and clears it on dispose.
    window.filesPageInstance = {
        dotNetRef: null,
        init(dotNetRef) { window.filesPageInstance.dotNetRef = dotNetRef; },
        dispose() { window.filesPageInstance.dotNetRef = null; },
        handleTreeNodeDrop(targetPath, dragEvent) {
            const ref = window.filesPageInstance.dotNetRef;
            if (!ref) return Promise.resolve();
            return ref.invokeMethodAsync('HandleTreeNodeDrop', targetPath, JSON.stringify(dragEvent || {}));
        }
    };

    // ---- Breadcrumb ------------------------------------------------------------------------------
    const breadcrumbs = new Map();
    const breadcrumbEntry = (selector) => {
        if (!breadcrumbs.has(selector)) breadcrumbs.set(selector, {});
        return breadcrumbs.get(selector);
    };

    window.setupBreadcrumbResizeObserver = (selector, dotNetRef, methodName) => {
        const el = document.querySelector(selector);
        if (!el) return;
        const entry = breadcrumbEntry(selector);
        if (entry.observer) entry.observer.disconnect();
        let timer = 0;
        entry.observer = new ResizeObserver(() => {
            clearTimeout(timer);
            timer = setTimeout(() => {
                dotNetRef.invokeMethodAsync(methodName, window.innerWidth, Math.round(el.clientWidth)).catch(ignore);
            }, 100);
        });
        entry.observer.observe(el);
    };

    // A click outside the ellipsis dropdown closes it.
    window.setupBreadcrumbDropdownHandler = (selector, dotNetRef, methodName) => {
        const entry = breadcrumbEntry(selector);
        if (entry.onClick) document.removeEventListener('click', entry.onClick, true);
        entry.onClick = (e) => {
            const el = document.querySelector(selector);
            const dropdown = el && el.querySelector('.ellipsis-item');
            if (dropdown && dropdown.classList.contains('show') && !dropdown.contains(e.target)) {
                dotNetRef.invokeMethodAsync(methodName).catch(ignore);
            }
        };
        document.addEventListener('click', entry.onClick, true);
    };

    window.cleanupBreadcrumbObservers = (selector) => {
        const entry = breadcrumbs.get(selector);
        if (!entry) return;
        if (entry.observer) entry.observer.disconnect();
        if (entry.onClick) document.removeEventListener('click', entry.onClick, true);
        breadcrumbs.delete(selector);
    };

    window.focusAndSelectBreadcrumbInput = (selector) => {
        const input = document.querySelector(selector);
        if (input) { input.focus(); input.select(); }
    };

    window.getBreadcrumbDimensions = (selector) => {
        const el = document.querySelector(selector);
        return [window.innerWidth, el ? Math.round(el.clientWidth) : 0];
    };

    // ---- Properties-panel splitter of the Files page -----------------------------------------
    let splitter = null;
    window.addSplitterEventListeners = (dotNetRef) => {
        window.removeSplitterEventListeners();
        let frame = 0;
        let x = 0;
        const move = (e) => {
            x = pointOf(e).clientX;
            if (e.cancelable) e.preventDefault();
            if (!frame) frame = requestAnimationFrame(() => {
                frame = 0;
                dotNetRef.invokeMethodAsync('OnSplitterMouseMove', x).catch(ignore);
            });
        };
        const up = () => {
            window.removeSplitterEventListeners();
            dotNetRef.invokeMethodAsync('OnSplitterMouseUp').catch(ignore);
        };
        splitter = { move, up };
        document.addEventListener('mousemove', move);
        document.addEventListener('touchmove', move, { passive: false });
        document.addEventListener('mouseup', up);
        document.addEventListener('touchend', up);
        document.body.classList.add('splitter-resizing');
    };
    window.removeSplitterEventListeners = () => {
        if (!splitter) return;
        document.removeEventListener('mousemove', splitter.move);
        document.removeEventListener('touchmove', splitter.move);
        document.removeEventListener('mouseup', splitter.up);
        document.removeEventListener('touchend', splitter.up);
        document.body.classList.remove('splitter-resizing');
        splitter = null;
    };
    window.getWindowWidth = () => window.innerWidth;

    // ---- Container size and header overflow of the Files page ---------------------------------
    // Both are set up by the Files page (init) and torn down by its Dispose (cleanup).
    let containerObserver = null;
    window.containerSizeHelper = {
        // Reports size changes of the element to Files.OnContainerSizeChange.
        init(dotNetRef, selector) {
            this.cleanup();
            const el = document.querySelector(selector);
            if (!el) return;
            let timer = 0;
            containerObserver = new ResizeObserver(() => {
                clearTimeout(timer);
                timer = setTimeout(() => dotNetRef.invokeMethodAsync('OnContainerSizeChange').catch(ignore), 150);
            });
            containerObserver.observe(el);
        },
        cleanup() {
            if (containerObserver) containerObserver.disconnect();
            containerObserver = null;
        }
    };

    // Buttons in the header marked with data-overflow-id are hidden from the last one backwards
    // until the header fits; Files.OnHeaderResize gets whether any were hidden and their ids.
    // While .overflow-menu is shown, a click outside it closes it through Files.CloseOverflowMenu.
    let header = null;
    window.responsiveHeaderHelper = {
        init(dotNetRef, selector) {
            this.cleanup();
            const el = document.querySelector(selector);
            if (!el) return;
            header = { ref: dotNetRef, selector, widths: {}, last: '' };
            header.observer = new ResizeObserver(() => this.recalculateLayout());
            header.observer.observe(el);
            header.onClick = (e) => {
                if (document.querySelector('.overflow-menu') && !e.target.closest('.overflow-menu, .overflow-toggle')) dotNetRef.invokeMethodAsync('CloseOverflowMenu').catch(ignore);
            };
            document.addEventListener('click', header.onClick, true);
            this.recalculateLayout();
        },
        recalculateLayout() {
            const el = header && document.querySelector(header.selector);
            if (!el) return;
            const buttons = Array.from(el.querySelectorAll('[data-overflow-id]'));
            buttons.forEach((b) => { if (b.offsetWidth) header.widths[b.dataset.overflowId] = b.offsetWidth; });
            const ids = buttons.map((b) => b.dataset.overflowId);
            let needed = Array.from(el.children).reduce((sum, c) => sum + c.offsetWidth, 0);
            // Buttons already hidden by the page still count, so they can come back when room grows.
            Object.keys(header.widths).forEach((id) => { if (!ids.includes(id)) { ids.push(id); needed += header.widths[id]; } });
            const hidden = [];
            for (let i = ids.length - 1; i >= 0 && needed > el.clientWidth; i--) {
                hidden.unshift(ids[i]);
                needed -= header.widths[ids[i]] || 0;
            }
            const key = hidden.join('|');
            if (key === header.last) return;
            header.last = key;
            header.ref.invokeMethodAsync('OnHeaderResize', hidden.length > 0, hidden).catch(ignore);
        },
        cleanup() {
            if (!header) return;
            if (header.observer) header.observer.disconnect();
            document.removeEventListener('click', header.onClick, true);
            header = null;
        }
    };

    // ---- Scrolling of the file list -----------------------------------------------------------
    // suppressTopResetUntil (a Date.now() value) holds back non-forced resets to the top.
    window.__filesScrollState = window.__filesScrollState || { suppressTopResetUntil: 0 };

    window.resetFilesContainerScrollImmediate = (selector, force) => {
        if (!force && window.__filesScrollState.suppressTopResetUntil > Date.now()) return;
        const el = document.querySelector(selector);
        if (el) el.scrollTop = 0;
    };

    // Resolves true once the element has not scrolled for idleMs, false after timeoutMs.
    window.waitForScrollIdle = (selector, idleMs, timeoutMs) => new Promise((resolve) => {
        const el = document.querySelector(selector);
        if (!el) { resolve(true); return; }
        let idleTimer = 0;
        const finish = (value) => {
            clearTimeout(idleTimer);
            clearTimeout(limit);
            el.removeEventListener('scroll', onScroll);
            resolve(value);
        };
        const onScroll = () => { clearTimeout(idleTimer); idleTimer = setTimeout(() => finish(true), idleMs); };
        const limit = setTimeout(() => finish(false), timeoutMs);
        el.addEventListener('scroll', onScroll, { passive: true });
        onScroll();
    });

    // Scrolls the list item with this data-path into view; false when it is not rendered.
    window.scrollFilesItemIntoView = (path) => {
        const el = document.querySelector(`#main-files-content [data-path="${cssEscape(path)}"]`);
        if (el) el.scrollIntoView({ block: 'nearest' });
        return !!el;
    };

    // ---- Files dropped from the desktop ---------------------------------------------------------
    // Blazor cannot read dropped files, so a drop of files on an element marked data-drop-surface
    // is read here, keyed by the element's id; Files.ProcessSurfaceDropAsync then takes it with
    // takeSurfaceDrop(id) -> { files: JsUploadSelection[], emptyDirs }. Each file becomes an upload
    // session of RemoteUploadHelpers through a transient file input. Relative paths of a dropped
    // folder start with the folder's name, as with the folder picker.
    const surfaceDrops = new Map();

    async function walkDropEntry(entry, parent, picked, emptyDirs) {
        const path = parent ? parent + '/' + entry.name : entry.name;
        if (entry.isFile) {
            const file = await new Promise((resolve, reject) => entry.file(resolve, reject));
            picked.push({ file, relativePath: parent ? path : '' });
            return;
        }
        const reader = entry.createReader();
        let children = [];
        for (;;) {
            const batch = await new Promise((resolve, reject) => reader.readEntries(resolve, reject));
            if (!batch.length) break;
            children = children.concat(batch);
        }
        if (children.length === 0) emptyDirs.push(path);
        for (const child of children) await walkDropEntry(child, path, picked, emptyDirs);
    }

    async function collectDrop(entries, plainFiles) {
        const picked = [];
        const emptyDirs = [];
        if (entries.length === 0) plainFiles.forEach((file) => picked.push({ file, relativePath: '' }));
        for (const entry of entries) await walkDropEntry(entry, '', picked, emptyDirs);
        if (picked.length === 0) return { files: [], emptyDirs };
        const input = document.createElement('input');
        input.type = 'file';
        input.id = 'drop-input-' + Date.now() + '-' + Math.floor(Math.random() * 1e6);
        input.style.display = 'none';
        const transfer = new DataTransfer();
        picked.forEach((p) => transfer.items.add(p.file));
        input.files = transfer.files;
        document.body.appendChild(input);
        try {
            const files = picked.map((p, i) => {
                const sessionKey = input.id + '-' + i;
                window.RemoteUploadHelpers.initializeSessionFromInput(sessionKey, input.id, i);
                return { sessionKey, fileName: p.file.name, size: p.file.size, relativePath: p.relativePath, handleId: null, hasHandle: false };
            });
            return { files, emptyDirs };
        } finally {
            input.remove();
        }
    }

    document.addEventListener('drop', (e) => {
        const surface = e.target && e.target.closest ? e.target.closest('[data-drop-surface]') : null;
        if (!surface || !e.dataTransfer || !Array.from(e.dataTransfer.types || []).includes('Files')) return;
        // Entries must be taken while the event runs; reading them may finish later.
        const entries = Array.from(e.dataTransfer.items || [])
            .map((item) => (item.kind === 'file' && item.webkitGetAsEntry ? item.webkitGetAsEntry() : null))
            .filter(Boolean);
        const pending = collectDrop(entries, Array.from(e.dataTransfer.files || []));
        pending.catch(ignore);
        surfaceDrops.set(surface.id, pending);
    }, true);

    window.takeSurfaceDrop = async (surfaceId) => {
        const pending = surfaceDrops.get(surfaceId);
        surfaceDrops.delete(surfaceId);
        return pending ? await pending : { files: [], emptyDirs: [] };
    };

    // ---- Drag data --------------------------------------------------------------------------------
    // Blazor cannot fill DataTransfer, and some browsers only start a drag that carries data. The
    // type and value given here are put on every later drag of an app element that has none.
    let dragData = { type: 'text/plain', data: '' };
    window.setDragData = (type, data) => { dragData = { type, data }; };
    document.addEventListener('dragstart', (e) => {
        if (e.dataTransfer && e.dataTransfer.types.length === 0) e.dataTransfer.setData(dragData.type, dragData.data);
    }, true);
})();
