// OAuth sign-in of cloud storages. The tab that starts a sign-in (OAuthLogin) listens here for
// the result; the provider sends the browser back to the app in another tab (index.html marks it
// as the callback tab), which adds the account and reports success through
// oauthHelper.notifySuccessAndClose. The result travels as localStorage key
// "oauth_result_<cloud type>" (storage event), over a BroadcastChannel and to window.opener.
(function () {
    'use strict';

    const ignore = () => { };
    const RESULT_PREFIX = 'oauth_result_';
    const listeners = new Map();
    const channel = window.BroadcastChannel ? new BroadcastChannel('clouddrive-oauth') : null;

    function deliver(result) {
        if (!result || !result.cloudType) return;
        const ref = listeners.get(result.cloudType);
        if (!ref) return;
        listeners.delete(result.cloudType);
        if (result.status === 'success') ref.invokeMethodAsync('HandleOAuthSuccess').catch(ignore);
        else ref.invokeMethodAsync('HandleOAuthError', result.message || 'OAuth failed').catch(ignore);
    }

    window.addEventListener('storage', (e) => {
        if (!e.key || !e.key.startsWith(RESULT_PREFIX) || !e.newValue) return;
        try { deliver(JSON.parse(e.newValue)); } catch (err) { /* not ours */ }
    });
    window.addEventListener('message', (e) => {
        if (e.origin === location.origin && e.data && e.data.type === 'clouddrive-oauth') deliver(e.data.result);
    });
    if (channel) channel.onmessage = (e) => deliver(e.data);

    // The callback tab is a fresh page; it signs its API call with the token kept here under
    // oauth_temp_token (a session-only sign-in is not visible to other tabs otherwise).
    window.setupOAuthListener = (dotNetRef, cloudType) => {
        listeners.set(cloudType, dotNetRef);
        localStorage.removeItem(RESULT_PREFIX + cloudType);
        const token = sessionStorage.getItem('token') || localStorage.getItem('token');
        if (token) localStorage.setItem('oauth_temp_token', token);
    };

    window.cleanupOAuthStorage = (cloudType) => {
        listeners.delete(cloudType);
        localStorage.removeItem(RESULT_PREFIX + cloudType);
    };

    window.cleanupAllOAuthStorage = () => {
        listeners.clear();
        Object.keys(localStorage).filter((k) => k.startsWith('oauth_')).forEach((k) => localStorage.removeItem(k));
    };

    window.oauthHelper = {
        notifySuccessAndClose(cloudType) {
            const result = { cloudType, status: 'success', time: Date.now() };
            localStorage.setItem(RESULT_PREFIX + cloudType, JSON.stringify(result));
            if (channel) channel.postMessage(result);
            try {
                if (window.opener && !window.opener.closed) window.opener.postMessage({ type: 'clouddrive-oauth', result }, location.origin);
            } catch (e) { /* opener of another origin */ }
            setTimeout(() => window.close(), 300);
        }
    };
})();
