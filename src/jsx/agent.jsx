// The designs the layout agent places (PsHost.Place, PsHost.PlaceLogo), on top of obtano.jsx.
// Every picture and text goes into the clipping mask of its piece layer, named "OBTANO <role> ...",
// so a new placement on the same piece first removes the old one.

// The PostScript name of the first installed font of the list (then Basketball, Arial Black),
// else Arial.
function obtanoA_font(names) {
    var want = [], i, j, f;
    for (i = 0; i < names.length; i++) want.push(String(names[i]).toLowerCase());
    want.push("basketball", "arial black");
    for (j = 0; j < want.length; j++)
        for (i = 0; i < app.fonts.length; i++) {
            f = app.fonts[i];
            if (f.name.toLowerCase() == want[j] || f.postScriptName.toLowerCase() == want[j]) return f.postScriptName;
        }
    return "ArialMT";
}

// One text centred at cx, cy (document pixels): its letters cap pixels high, at most maxw wide.
function obtanoA_text(doc, piece, name, t, font, cx, cy, cap, maxw) {
    var L = doc.artLayers.add(), c = new SolidColor(), b, s;
    L.kind = LayerKind.TEXT;
    L.name = name;
    L.textItem.contents = t.text;
    L.textItem.font = font;
    L.textItem.justification = Justification.CENTER;
    L.textItem.size = cap / 0.7 * 72 / doc.resolution;
    c.rgb.hexValue = (t.color || "#000000").replace("#", "");
    L.textItem.color = c;
    L.textItem.position = [cx, cy];
    b = obtanoA_box(L);
    s = cap / Math.max(1, b[3] - b[1]);
    if (maxw > 0 && (b[2] - b[0]) * s > maxw) s = maxw / (b[2] - b[0]);
    L.resize(s * 100, s * 100, AnchorPosition.MIDDLECENTER);
    b = obtanoA_box(L);
    L.translate(cx - (b[0] + b[2]) / 2, cy - (b[1] + b[3]) / 2);
    obtanoA_clip(L, piece);
}

// items: {role, file, layerId, texts, layers}; layers (or null) is the engine's layer set
// {background, art:[{file, name, x, y, w, h}], vector}; texts are {kind, text, color, fonts,
// cx, cy, h, maxw}. Positions and sizes are fractions of the piece, which every item fills.
function obtano_place(a) {
    var report = [];
    return obtanoA_run(function () {
        var doc = app.activeDocument, n, i, layerName, it, piece, b, x, y, w, h, all, set, art, t, cx, kind, font;
        for (n = 0; n < a.items.length; n++) {
            it = a.items[n];
            piece = obtanoA_layer(doc, it.layerId);
            all = obtanoA_walk(doc, "", []);
            for (i = 0; i < all.length; i++) {
                layerName = all[i].layer.name;
                if (layerName == "OBTANO " + it.role || layerName.indexOf("OBTANO " + it.role + " ") == 0 || layerName.indexOf("OBTANO txt " + it.role + " ") == 0) all[i].layer.remove();
            }
            b = obtanoA_box(piece);
            x = b[0]; y = b[1]; w = b[2] - b[0]; h = b[3] - b[1];
            set = it.layers || {};
            obtanoA_clip(obtanoA_picture(doc, set.background || it.file, "OBTANO " + it.role, x + w / 2, y + h / 2, w, h, false), piece);
            if (set.vector)
                try { obtanoA_clip(obtanoA_picture(doc, set.vector, "OBTANO " + it.role + " vector", x + w / 2, y + h / 2, w, h, false), piece); }
                catch (e) { report.push("AI vector not placed on " + it.role + ": " + (e.message || e)); }
            for (i = 0; set.art && i < set.art.length; i++) {
                art = set.art[i];
                obtanoA_clip(obtanoA_picture(doc, art.file, "OBTANO " + it.role + " art " + (i + 1) + (art.name ? " - " + art.name : ""),
                    x + (art.x + art.w / 2) * w, y + (art.y + art.h / 2) * h, Math.max(1, art.w * w), Math.max(1, art.h * h), false), piece);
            }
            for (i = 0; i < it.texts.length; i++) {
                t = it.texts[i];
                kind = t.kind || "text";
                cx = (it.role == "back" && kind != "text") || Math.abs(t.cx - 0.5) < 0.12 ? 0.5 : t.cx;
                font = a.fontAi ? obtanoA_font(t.fonts || []) : obtanoA_font([]);
                obtanoA_text(doc, piece, "OBTANO txt " + it.role + " " + kind + " " + (i + 1), t, font,
                    x + cx * w, y + t.cy * h, Math.max(1, t.h * h), t.maxw > 0 ? t.maxw * w : 0);
                report.push(t.text + " = " + font);
            }
        }
        return { fonts: report };
    });
}

// A logo fitted into w x h of the piece (fractions), centred at cx, cy, clipped to the piece.
function obtanoA_logo(a) {
    return obtanoA_run(function () {
        var doc = app.activeDocument, piece = obtanoA_layer(doc, a.layerId), b = obtanoA_box(piece), w = b[2] - b[0], h = b[3] - b[1];
        obtanoA_clip(obtanoA_picture(doc, a.file, a.name, b[0] + a.cx * w, b[1] + a.cy * h, a.w * w, a.h * h, true), piece);
    });
}
