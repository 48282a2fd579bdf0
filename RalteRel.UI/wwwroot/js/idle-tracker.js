// Reports user activity to MainLayout (its [JSInvokable] OnActivity) so the session's idle timer restarts.
// Calls are throttled to one per 15 seconds, which is far below the idle timeout.
const events = ["mousemove", "mousedown", "keydown", "wheel", "touchstart", "input"];
const throttleMs = 15000;
let dotNet = null;
let last = 0;

function onActivity() {
    const now = Date.now();
    if (!dotNet || now - last < throttleMs) return;
    last = now;
    dotNet.invokeMethodAsync("OnActivity").catch(() => { });
}

export function start(dotNetRef) {
    stop();
    dotNet = dotNetRef;
    last = 0;
    for (const e of events) document.addEventListener(e, onActivity, { passive: true, capture: true });
}

export function stop() {
    for (const e of events) document.removeEventListener(e, onActivity, { capture: true });
    dotNet = null;
}
