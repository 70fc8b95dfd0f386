// Run in the sign-in page's main frame when it loads a script: window.LocalBridge.<route>(postData)
// calls the app's /cctBridgeController/<route> through the CEF message router and resolves with
// the response's Data.
(function () {
    if (window.LocalBridge) {
        return;
    }
    var seq = 0;

    function call(route, postData) {
        return new Promise(function (resolve, reject) {
            window.cefQuery({
                request: JSON.stringify({ id: 'nsl-' + (++seq), method: 'POST', url: '/cctBridgeController/' + route, parameters: null, postData: postData === undefined ? null : postData }),
                onSuccess: function (response) { resolve(JSON.parse(response).Data); },
                onFailure: function (code, message) { reject(new Error(message)); }
            });
        });
    }

    var bridge = {};
    ['getElements', 'processJobs', 'closeMe', 'showMe', 'hideMe', 'showProgress', 'dismissProgress', 'launchUri', 'setAction'].forEach(function (route) {
        bridge[route] = function (postData) { return call(route, postData); };
    });
    window.LocalBridge = bridge;
})();
