// Run in an embedded popup after it loads: scales the page down so all of it fits the popup's
// fixed size.
(function () {
    var root = document.documentElement;
    var scale = Math.min(1, window.innerWidth / root.scrollWidth, window.innerHeight / root.scrollHeight);
    root.style.transformOrigin = '0 0';
    root.style.transform = 'scale(' + scale + ')';
})();
