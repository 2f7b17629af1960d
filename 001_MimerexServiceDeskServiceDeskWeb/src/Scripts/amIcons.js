var gridHelper = window.gridHelper || {};

// An SVG (a data URL) drawn on a white 16x16 canvas, as the data URL of a 24-bit BMP file (AMIconEditViewModel
// takes the icon's bitmap as data:image/bmp; the icon is saved with wasConverted, which IconService redraws).
function svgToBmp(svg) {
    return new Promise(function (resolve) {
        var image = new Image();
        image.onload = function () {
            var canvas = document.createElement('canvas'), context = canvas.getContext('2d');
            canvas.width = canvas.height = 16;
            context.fillStyle = '#fff';
            context.fillRect(0, 0, 16, 16);
            context.drawImage(image, 0, 0, 16, 16);
            var pixels = context.getImageData(0, 0, 16, 16).data, row = 48, bytes = new Uint8Array(54 + row * 16), header = new DataView(bytes.buffer);
            bytes.set([66, 77]);
            [[2, bytes.length], [10, 54], [14, 40], [18, 16], [22, 16], [34, row * 16]].forEach(function (field) { header.setUint32(field[0], field[1], true); });
            header.setUint16(26, 1, true);
            header.setUint16(28, 24, true);
            for (var y = 0; y < 16; y++) {
                for (var x = 0; x < 16; x++) {
                    var from = ((15 - y) * 16 + x) * 4, to = 54 + y * row + x * 3;
                    bytes.set([pixels[from + 2], pixels[from + 1], pixels[from]], to);
                }
            }
            resolve('data:image/bmp;base64,' + btoa(String.fromCharCode.apply(null, bytes)));
        };
        image.src = svg;
    });
}

// New icon (object icons): the chosen SVG and/or BMP files as data URLs, an SVG without a BMP drawn as the bitmap,
// then the icon's form (AMIcon/Create, named after the first file) in the popup.
gridHelper.newIcon = function () {
    var input = document.createElement('input');
    input.type = 'file';
    input.multiple = true;
    input.accept = '.svg,.bmp';
    input.onchange = function () {
        var files = Array.prototype.slice.call(input.files);
        Promise.all(files.map(function (file) {
            return new Promise(function (resolve) {
                var reader = new FileReader();
                reader.onload = function () { resolve(reader.result); };
                reader.readAsDataURL(file);
            });
        })).then(function (urls) {
            var svg = urls.filter(function (url) { return url.indexOf('data:image/svg+xml;base64,') === 0; })[0];
            var bmp = urls.some(function (url) { return url.indexOf('data:image/bmp;base64,') === 0; });
            return (svg && !bmp ? svgToBmp(svg) : Promise.resolve(null)).then(function (converted) {
                openPostedPopup(AppBase + 'AMIcon/Create', { name: files[0].name.replace(/\.[^.]*$/, ''),
                    files: converted ? urls.concat(converted) : urls, wasConverted: !!converted });
            });
        });
    };
    input.click();
};

// Edit (object icons): the selected icon's form in the popup.
gridHelper.editIcon = function () {
    openPopup(null, AppBase + 'AMIcon/Edit?id=' + selectedKeys()[0]);
};

// Remove (object icons): the selected icons removed (AMIcons/Delete answers 1, or 0 when they could not be).
gridHelper.deleteIcons = function () {
    ask(AppBase + 'AMIcons/Delete', 'POST', { ids: selectedKeys() })
        .then(function (response) { return response.json(); })
        .then(function (done) {
            if (!done) alert('The icons could not be removed.');
            location.reload();
        });
};

// Download (object icons): the selected icons' SVG and BMP files in icons.zip.
gridHelper.downloadIcons = function () {
    ask(AppBase + 'AMIcons/Download', 'POST', { ids: selectedKeys() })
        .then(function (response) { return response.blob(); })
        .then(function (zip) {
            var link = document.createElement('a');
            link.href = URL.createObjectURL(zip);
            link.download = 'icons.zip';
            link.click();
        });
};

// The icon's form (AMIcon/_Edit) is posted only under a name no other icon has (AMIcon/IconNameAlreadyExist: the id
// of the icon of that name, or 0).
document.addEventListener('submit', function (event) {
    var form = event.target;
    if (!/\/AMIcon\/Edit$/.test(form.getAttribute('action') || '') || !form.Name.value || form.getAttribute('data-checked') === form.Name.value) return;
    event.preventDefault();
    event.stopPropagation();
    ask(AppBase + 'AMIcon/IconNameAlreadyExist?name=' + encodeURIComponent(form.Name.value))
        .then(function (response) { return response.json(); })
        .then(function (id) {
            if (id && String(id) !== form.Id.value) { alert('An icon with this name already exists.'); return; }
            form.setAttribute('data-checked', form.Name.value);
            form.requestSubmit();
        });
}, true);
