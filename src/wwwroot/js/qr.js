// QR codes drawn with the qrcode-generator library (global `qrcode`) into the element with the
// given id, as an SVG image about 200 pixels wide.
(function () {
    'use strict';

    window.checkQRCodeLibrary = () => typeof window.qrcode === 'function';

    window.generateQRCode = (elementId, text) => {
        const el = document.getElementById(elementId);
        if (!el) throw new Error('QR code element not found: ' + elementId);
        if (!window.checkQRCodeLibrary()) throw new Error('QR code library not loaded');
        qrcode.stringToBytes = qrcode.stringToBytesFuncs['UTF-8'];
        const qr = qrcode(0, 'M');
        qr.addData(text);
        qr.make();
        const cellSize = Math.max(2, Math.floor(200 / (qr.getModuleCount() + 8)));
        el.innerHTML = qr.createSvgTag({ cellSize, margin: cellSize * 4 });
    };
})();
