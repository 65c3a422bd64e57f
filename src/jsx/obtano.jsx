// The Photoshop side of the layout agent (PsHost.cs): plain ExtendScript (ES3) that PsHost sends,
// followed by agent.jsx, with every DoJavaScript call. Each obtanoA_* function takes the JSON
// argument PsHost writes and answers a JSON string {ok, ...} ({ok:false, msg} on failure).
// Sizes PsHost reads are pixels at 150 per inch, whatever the document's own resolution.

// JSON text of a value (ExtendScript has no JSON object).
function obtanoA_json(v) {
    var i, s = [];
    if (v === null || v === undefined) return "null";
    if (typeof v == "number") return isFinite(v) ? String(v) : "null";
    if (typeof v == "boolean") return String(v);
    if (typeof v == "string")
        return '"' + v.replace(/[\\"\u0000-\u001f]/g, function (c) { return "\\u" + ("000" + c.charCodeAt(0).toString(16)).slice(-4); }) + '"';
    if (v instanceof Array) {
        for (i = 0; i < v.length; i++) s.push(obtanoA_json(v[i]));
        return "[" + s.join(",") + "]";
    }
    for (i in v) if (v.hasOwnProperty(i)) s.push(obtanoA_json(String(i)) + ":" + obtanoA_json(v[i]));
    return "{" + s.join(",") + "}";
}

// Runs one call in pixels, without dialogs: its answer with ok:true, or ok:false and the error.
function obtanoA_run(body) {
    var units = app.preferences.rulerUnits, type = app.preferences.typeUnits, r;
    app.preferences.rulerUnits = Units.PIXELS;
    app.preferences.typeUnits = TypeUnits.POINTS;
    app.displayDialogs = DialogModes.NO;
    try {
        r = body() || {};
        r.ok = true;
    } catch (e) {
        r = { ok: false, msg: String(e && e.message ? e.message : e) };
    } finally {
        app.preferences.rulerUnits = units;
        app.preferences.typeUnits = type;
    }
    return obtanoA_json(r);
}

// The open document saved as this file (Windows paths: case does not count), or null.
function obtanoA_find(file) {
    var want = new File(file).fsName.toLowerCase(), i, d;
    for (i = 0; i < app.documents.length; i++) {
        d = app.documents[i];
        try { if (d.fullName.fsName.toLowerCase() == want) return d; } catch (e) {}   // never saved: no fullName
    }
    return null;
}

// Every art layer under a document or layer set, top first, with the names of the sets above it.
function obtanoA_walk(container, path, out) {
    var i, L;
    for (i = 0; i < container.layers.length; i++) {
        L = container.layers[i];
        if (L.typename == "LayerSet") obtanoA_walk(L, path + L.name + "/", out);
        else out.push({ layer: L, path: path });
    }
    return out;
}

function obtanoA_layer(doc, id) {
    var all = obtanoA_walk(doc, "", []), i;
    for (i = 0; i < all.length; i++) if (all[i].layer.id == id) return all[i].layer;
    throw new Error("no layer with id " + id + " in " + doc.name);
}

// [left, top, right, bottom] in the document's pixels.
function obtanoA_box(L) {
    var b = L.bounds;
    return [b[0].as("px"), b[1].as("px"), b[2].as("px"), b[3].as("px")];
}

// Puts layer L into the clipping mask of the piece layer under it: above the piece and the layers
// already clipped to it, so only the piece's own pixels show it.
function obtanoA_clip(L, piece) {
    var sib = piece.parent.layers, i, k = -1, top = piece;
    for (i = 0; i < sib.length; i++) if (sib[i].id == piece.id) k = i;
    for (i = k - 1; i >= 0 && sib[i].grouped && sib[i].id != L.id; i--) top = sib[i];
    L.move(top, ElementPlacement.PLACEBEFORE);
    L.grouped = true;
}

// A picture file as a new layer named name, its whole picture (transparent margins too) scaled
// to w x h with its centre at cx, cy (document pixels); uniform keeps its proportions within w x h.
function obtanoA_picture(doc, file, name, cx, cy, w, h, uniform) {
    var f = new File(file), src, b, pw, ph, L, sx, sy;
    if (!f.exists) throw new Error("no such picture: " + file);
    src = app.open(f);
    try {
        pw = src.width.as("px"); ph = src.height.as("px");
        b = obtanoA_box(src.layers[0]);
        L = src.layers[0].duplicate(doc, ElementPlacement.PLACEATBEGINNING);
    } finally {
        src.close(SaveOptions.DONOTSAVECHANGES);
        app.activeDocument = doc;
    }
    L.name = name;
    sx = w / pw; sy = h / ph;
    if (uniform) sx = sy = Math.min(sx, sy);
    L.resize(sx * 100, sy * 100, AnchorPosition.TOPLEFT);
    var now = obtanoA_box(L);
    L.translate(cx - pw * sx / 2 + b[0] * sx - now[0], cy - ph * sy / 2 + b[1] * sy - now[1]);
    return L;
}

function obtanoA_open(a) {
    return obtanoA_run(function () {
        var d = obtanoA_find(a.file);
        if (!d) {
            if (!new File(a.file).exists) throw new Error("no such file: " + a.file);
            d = app.open(new File(a.file));
        }
        app.activeDocument = d;
    });
}

function obtanoA_close(a) {
    return obtanoA_run(function () {
        var d = obtanoA_find(a.file);
        if (d) d.close(SaveOptions.DONOTSAVECHANGES);
    });
}

// The pieces of the pattern: every pixel layer but the background, text layers and the layers
// this script placed; sizes and places at 150 per inch.
function obtanoA_scan() {
    return obtanoA_run(function () {
        var doc = app.activeDocument, k = 150 / doc.resolution, all = obtanoA_walk(doc, "", []), out = [], i, L, b;
        for (i = 0; i < all.length; i++) {
            L = all[i].layer;
            if (L.isBackgroundLayer || L.kind == LayerKind.TEXT || L.name.indexOf("OBTANO ") == 0) continue;
            b = obtanoA_box(L);
            if (b[2] <= b[0] || b[3] <= b[1]) continue;   // empty
            out.push({ id: L.id, name: L.name, path: all[i].path, w: (b[2] - b[0]) * k, h: (b[3] - b[1]) * k, x: b[0] * k, y: b[1] * k });
        }
        return { layers: out };
    });
}

function obtanoA_delete(a) {
    return obtanoA_run(function () { obtanoA_layer(app.activeDocument, a.id).remove(); });
}

// A PNG of the region the given pieces cover, everything drawn there, its longest edge at most
// maxEdge pixels.
function obtanoA_export(a) {
    return obtanoA_run(function () {
        var doc = app.activeDocument, u = null, i, b, dup, s;
        for (i = 0; i < a.ids.length; i++) {
            b = obtanoA_box(obtanoA_layer(doc, a.ids[i]));
            u = u ? [Math.min(u[0], b[0]), Math.min(u[1], b[1]), Math.max(u[2], b[2]), Math.max(u[3], b[3])] : b;
        }
        if (!u) throw new Error("no pieces to export");
        dup = doc.duplicate();
        try {
            dup.crop(u);
            s = a.maxEdge / Math.max(u[2] - u[0], u[3] - u[1]);
            if (s < 1) dup.resizeImage(Math.round((u[2] - u[0]) * s), Math.round((u[3] - u[1]) * s));
            dup.saveAs(new File(a.file), new PNGSaveOptions(), true);
        } finally {
            dup.close(SaveOptions.DONOTSAVECHANGES);
            app.activeDocument = doc;
        }
    });
}

function obtanoA_save() {
    return obtanoA_run(function () { app.activeDocument.save(); });
}
