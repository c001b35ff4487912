// Page-level functions the components call through JS interop.
window.copyToClipboard = async function (text) {
    try {
        await navigator.clipboard.writeText(text);
        return true;
    } catch {
        return false;
    }
};

// The host's "app resumed": the tab becoming visible again.
window.elnolorHookAppResumed = function (lifecycle) {
    document.addEventListener('visibilitychange', function () {
        if (document.visibilityState === 'visible') {
            lifecycle.invokeMethodAsync('RaiseAppResumed');
        }
    });
};

window.scrollElementIntoView = function (selector) {
    document.querySelector(selector)?.scrollIntoView({ behavior: 'smooth', block: 'nearest' });
};
