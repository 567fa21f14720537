// Lets the user drag the toast stack (ToastContainer's .toast-overlay) by a toast header. The
// position is kept for the session, so a re-created overlay opens where it was left.
let offset = null;

export function initToastOverlayDrag(overlay) {
    if (offset) {
        overlay.style.left = offset.left + 'px';
        overlay.style.top = offset.top + 'px';
        overlay.style.right = 'auto';
        overlay.style.bottom = 'auto';
    }
    let start = null;

    const onMove = (e) => {
        if (!start) return;
        const left = Math.min(Math.max(0, e.clientX - start.dx), window.innerWidth - 40);
        const top = Math.min(Math.max(0, e.clientY - start.dy), window.innerHeight - 40);
        overlay.style.left = left + 'px';
        overlay.style.top = top + 'px';
        overlay.style.right = 'auto';
        overlay.style.bottom = 'auto';
        offset = { left, top };
    };
    const onUp = () => {
        start = null;
        overlay.classList.remove('dragging');
        document.removeEventListener('pointermove', onMove);
        document.removeEventListener('pointerup', onUp);
    };
    const onDown = (e) => {
        if (e.button !== 0 || !e.target.closest('.toast-header') || e.target.closest('button')) return;
        const rect = overlay.getBoundingClientRect();
        start = { dx: e.clientX - rect.left, dy: e.clientY - rect.top };
        overlay.classList.add('dragging');
        document.addEventListener('pointermove', onMove);
        document.addEventListener('pointerup', onUp);
        e.preventDefault();
    };
    overlay.addEventListener('pointerdown', onDown);

    return {
        dispose() {
            onUp();
            overlay.removeEventListener('pointerdown', onDown);
        }
    };
}
