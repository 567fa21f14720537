// photoSwipeHelpers: the PhotoSwipe (v5) gallery behind PhotoSwipeViewer, and subtitleProxy, which
// turns .srt/.vtt subtitle files into WebVTT tracks in the configured text encoding.
(function () {
    'use strict';

    const ignore = () => { };

    window.subtitleProxy = {
        encoding: localStorage.getItem('subtitle-default-encoding') || 'gb2312',
        setDefaultEncoding(encoding) {
            this.encoding = encoding || 'utf-8';
        },
        // Fetches a subtitle file and returns an object URL of it as WebVTT. Text that is not valid
        // UTF-8 is read in the default encoding.
        async toTrackUrl(src) {
            const buffer = await (await fetch(src)).arrayBuffer();
            let text;
            try {
                text = new TextDecoder('utf-8', { fatal: true }).decode(buffer);
            } catch (e) {
                let decoder;
                try { decoder = new TextDecoder(this.encoding); } catch (e2) { decoder = new TextDecoder('utf-8'); }
                text = decoder.decode(buffer);
            }
            text = text.replace(/\r\n?/g, '\n');
            if (!/^WEBVTT/.test(text.trimStart())) {
                text = 'WEBVTT\n\n' + text.replace(/(\d\d:\d\d:\d\d),(\d\d\d)/g, '$1.$2');
            }
            return URL.createObjectURL(new Blob([text], { type: 'text/vtt' }));
        }
    };

    // One gallery is open at a time. `template` is the viewer's own .pswp element: while the
    // gallery is open its action buttons (original size, properties, slideshow) are shown over
    // PhotoSwipe's top bar (css: .pswp-actions).
    let gallery = null;
    let slideshowTimer = 0;
    let wheelPanel = null;

    // PhotoSwipeItem (C#) -> PhotoSwipe item data. Images of unknown size start at the window
    // size and get their natural size once loaded.
    function toData(item) {
        if (item.html) return { html: item.html, videoId: item.videoId, subtitleFiles: item.subtitleFiles };
        const known = item.w > 0 && item.h > 0;
        return {
            src: item.src,
            msrc: item.msrc,
            alt: item.title,
            width: known ? item.w : window.innerWidth,
            height: known ? item.h : window.innerHeight,
            needsSize: !known
        };
    }

    function stopMedia(except) {
        const root = gallery && gallery.pswp.element;
        if (!root) return;
        root.querySelectorAll('video, audio').forEach((m) => { if (m !== except && !m.paused) m.pause(); });
    }

    async function addSubtitles(data) {
        if (!data.videoId || !data.subtitleFiles || !data.subtitleFiles.length) return;
        const video = document.getElementById(data.videoId);
        if (!video || video.dataset.tracksAdded) return;
        video.dataset.tracksAdded = '1';
        for (let i = 0; i < data.subtitleFiles.length; i++) {
            const s = data.subtitleFiles[i];
            try {
                const track = document.createElement('track');
                track.kind = 'subtitles';
                track.label = s.label;
                track.srclang = s.srclang;
                track.src = await window.subtitleProxy.toTrackUrl(s.src);
                if (i === 0) track.default = true;
                video.appendChild(track);
            } catch (e) {
                console.warn('Subtitle load failed: ' + s.label, e);
            }
        }
    }

    function onSlideShown() {
        const g = gallery;
        if (!g) return;
        const index = g.pswp.currIndex;
        const data = g.pswp.options.dataSource[index];
        const video = data.videoId ? document.getElementById(data.videoId) : null;
        stopMedia(video);
        addSubtitles(data);
        g.ref.invokeMethodAsync('OnAfterChange', index, g.items[index], g.items.length).catch(ignore);
    }

    // A click (mouse) or double tap on a preview image asks the viewer for the full-size image
    // (OnGetDoubleTapZoom), then zooms as PhotoSwipe would.
    function zoomAction(isMouseClick) {
        return (point) => {
            const g = gallery;
            if (!g) return;
            const item = g.items[g.pswp.currIndex];
            if (item && !item.html && item.src === item.msrc) {
                g.ref.invokeMethodAsync('OnGetDoubleTapZoom', isMouseClick, item).catch(ignore);
            }
            const slide = g.pswp.currSlide;
            if (slide && slide.isZoomable()) slide.toggleZoom(point);
            else if (isMouseClick) g.pswp.close();
        };
    }

    function stopSlideshow() {
        clearInterval(slideshowTimer);
        slideshowTimer = 0;
    }

    window.photoSwipeHelpers = {
        initGallery(dotNetRef, template, items, options) {
            const previous = gallery;
            gallery = null;
            if (previous) previous.pswp.destroy();
            const o = options || {};
            const pswp = new PhotoSwipe({
                dataSource: items.map(toData),
                index: o.index || 0,
                bgOpacity: o.bgOpacity,
                loop: !!o.loop,
                escKey: o.escKey !== false,
                arrowKeys: o.arrowKeys !== false,
                imageClickAction: zoomAction(true),
                doubleTapAction: zoomAction(false)
            });
            gallery = { pswp, ref: dotNetRef, template, items: items.slice() };
            pswp.on('change', onSlideShown);
            pswp.on('contentAppend', ({ content }) => {
                if (content.index === pswp.currIndex) setTimeout(() => addSubtitles(pswp.options.dataSource[content.index]), 0);
            });
            pswp.on('loadComplete', ({ content, slide }) => {
                const data = pswp.options.dataSource[slide.index];
                const img = content.element;
                if (data && data.needsSize && img && img.naturalWidth > 0) {
                    data.needsSize = false;
                    data.width = img.naturalWidth;
                    data.height = img.naturalHeight;
                    pswp.refreshSlideContent(slide.index);
                }
            });
            // A gallery replaced by a newer one closes without telling the viewer.
            pswp.on('destroy', () => {
                const current = !!gallery && gallery.pswp === pswp;
                if (current) gallery = null;
                if (template && (!gallery || gallery.template !== template)) template.classList.remove('pswp-actions');
                if (!current) return;
                stopSlideshow();
                dotNetRef.invokeMethodAsync('OnPhotoSwipeDestroyed').catch(ignore);
            });
            if (template) template.classList.add('pswp-actions');
            pswp.init();
        },
        setCurrentItem(template, item) {
            const g = gallery;
            if (!g) return;
            const index = g.pswp.currIndex;
            g.items[index] = item;
            g.pswp.options.dataSource[index] = toData(item);
            g.pswp.refreshSlideContent(index);
        },
        getImageSize(dotNetRef, url, methodName) {
            const img = new Image();
            img.onload = () => dotNetRef.invokeMethodAsync(methodName, url, img.naturalWidth, img.naturalHeight).catch(ignore);
            img.onerror = () => dotNetRef.invokeMethodAsync(methodName, url, -1, -1).catch(ignore);
            img.src = url;
        },
        // Moves to the next item every `seconds`; at the last item (without loop) it stops and
        // tells the viewer through OnSlideshowStopped.
        startSlideshow(seconds) {
            stopSlideshow();
            slideshowTimer = setInterval(() => {
                const g = gallery;
                if (!g) { stopSlideshow(); return; }
                if (!g.pswp.options.loop && g.pswp.currIndex >= g.pswp.getNumItems() - 1) {
                    stopSlideshow();
                    g.ref.invokeMethodAsync('OnSlideshowStopped').catch(ignore);
                    return;
                }
                g.pswp.next();
            }, Math.max(1, seconds || 5) * 1000);
        },
        stopSlideshow,
        stopAllMedia: () => stopMedia(null),
        destroyGallery() {
            if (gallery) gallery.pswp.destroy();
        },
        // The properties panel lies over the gallery; wheel turns over it scroll the panel and
        // are kept from PhotoSwipe.
        enablePropertiesPanelWheelScroll() {
            const panel = document.querySelector('.overlay-properties');
            if (!panel || panel === (wheelPanel && wheelPanel.el)) return;
            this.disablePropertiesPanelWheelScroll();
            const inner = panel.firstElementChild || panel;
            inner.style.pointerEvents = 'auto';
            inner.style.overflowY = 'auto';
            inner.style.maxHeight = '100%';
            const onWheel = (e) => e.stopPropagation();
            panel.addEventListener('wheel', onWheel, { passive: true });
            wheelPanel = { el: panel, onWheel };
        },
        disablePropertiesPanelWheelScroll() {
            if (!wheelPanel) return;
            wheelPanel.el.removeEventListener('wheel', wheelPanel.onWheel);
            wheelPanel = null;
        }
    };
})();
