// ai.jsx - the Illustrator side of the layout agent (AiHost.cs). AiHost appends one call,
// jai_<name>(<JSON argument>), to this file and runs it with DoJavaScript; each function answers
// a JSON string: {ok:true, ...} or {ok:false, msg}. Sizes and positions are answered in inches
// (72 points each), y growing upward as in the document. Template pieces get a stable number in a
// tag (jai_id) the first time they are scanned; everything placed is named "OBTANO ...".
// Plain ES3 (ExtendScript).

var JAI_TAG = "jai_id";

function jai_str(s) {
  s = String(s);
  var out = "\"";
  for (var i = 0; i < s.length; i++) {
    var c = s.charAt(i), n = s.charCodeAt(i);
    if (c == "\"" || c == "\\") out += "\\" + c;
    else if (n < 32) out += "\\u" + ("000" + n.toString(16)).slice(-4);
    else out += c;
  }
  return out + "\"";
}

function jai_json(v) {
  if (v === null || v === undefined) return "null";
  if (typeof v == "number") return isFinite(v) ? String(v) : "null";
  if (typeof v == "boolean") return String(v);
  if (typeof v == "string") return jai_str(v);
  var parts = [], k;
  if (v instanceof Array) {
    for (k = 0; k < v.length; k++) parts.push(jai_json(v[k]));
    return "[" + parts.join(",") + "]";
  }
  for (k in v) if (v.hasOwnProperty(k)) parts.push(jai_str(k) + ":" + jai_json(v[k]));
  return "{" + parts.join(",") + "}";
}

// Runs one call: what f returns, with ok:true; an error becomes {ok:false, msg}.
function jai_answer(f) {
  try {
    var r = f() || {};
    r.ok = true;
    return jai_json(r);
  } catch (e) {
    return jai_json({ ok: false, msg: String(e && e.message ? e.message : e) });
  }
}

function jai_doc() {
  if (app.documents.length == 0) throw new Error("No document is open in Illustrator.");
  return app.activeDocument;
}

function jai_same(a, b) {
  return String(a).replace(/\\/g, "/").toLowerCase() == String(b).replace(/\\/g, "/").toLowerCase();
}

function jai_find(file) {
  for (var i = 0; i < app.documents.length; i++)
    if (jai_same(app.documents[i].fullName.fsName, file)) return app.documents[i];
  return null;
}

// A template piece: a path that is no clipping mask, not part of a compound path and not inside
// anything this script placed.
function jai_isPiece(it) {
  if (it.typename != "PathItem" && it.typename != "CompoundPathItem") return false;
  if (it.typename == "PathItem" && it.clipping || String(it.name).indexOf("OBTANO") == 0) return false;
  for (var p = it.parent; p.typename != "Layer"; p = p.parent)
    if (p.typename == "CompoundPathItem" || String(p.name).indexOf("OBTANO") == 0) return false;
  return true;
}

// The piece's number from its tag; 0 when it has none yet.
function jai_id(it) {
  for (var i = 0; i < it.tags.length; i++)
    if (it.tags[i].name == JAI_TAG) return Number(it.tags[i].value);
  return 0;
}

function jai_piece(doc, id) {
  var all = doc.pageItems;
  for (var i = 0; i < all.length; i++)
    if (jai_isPiece(all[i]) && jai_id(all[i]) == id) return all[i];
  throw new Error("A template piece was deleted or is not in this document. Press Rescan.");
}

// Removes what an earlier placement named so (the piece's old panel group).
function jai_clear(doc, name) {
  for (var i = doc.groupItems.length - 1; i >= 0; i--)
    if (doc.groupItems[i].name == name) doc.groupItems[i].remove();
}

// A picture placed into group g, on top of what g holds.
function jai_picture(doc, g, file, name) {
  var f = new File(file);
  if (!f.exists) throw new Error("The panel file is missing: " + file);
  var p = doc.placedItems.add();
  p.file = f;
  p.name = name;
  p.move(g, ElementPlacement.PLACEATBEGINNING);
  return p;
}

// Sizes an item to w x h points with its top-left corner at (l, t).
function jai_fit(it, l, t, w, h) {
  it.width = w;
  it.height = h;
  it.position = [l, t];
}

// Clips group g to the piece: a copy of the piece on top of the group becomes its mask.
function jai_clip(g, piece) {
  piece.duplicate(g, ElementPlacement.PLACEATBEGINNING);
  g.clipped = true;
}

// The first of the wanted fonts (then Basketball, Arial Black) that is installed; null for none.
function jai_font(wanted) {
  var list = [], i, k;
  for (i = 0; wanted && i < wanted.length; i++) list.push(String(wanted[i]));
  list.push("Basketball", "Arial Black");
  for (i = 0; i < list.length; i++)
    for (k = 0; k < app.textFonts.length; k++)
      if (app.textFonts[k].family == list[i] || app.textFonts[k].name == list[i]) return app.textFonts[k];
  return null;
}

// One engine text (centre cx, cy, cap height h and widest width maxw, as fractions of the piece
// l, t, w, h) lettered into group g; answers the font it got.
function jai_text(doc, g, role, s, n, l, t, w, h, fontAi) {
  var kind = s.kind || "text";
  var tf = doc.textFrames.add();
  tf.contents = String(s.text);
  tf.name = "OBTANO txt " + role + " " + kind + " " + n;
  var ca = tf.textRange.characterAttributes, font = jai_font(fontAi ? s.fonts : null);
  if (font) ca.textFont = font;
  var hex = String(s.color || "").replace(/[^0-9a-fA-F]/g, "");
  if (hex.length != 6) hex = "000000";
  var c = new RGBColor();
  c.red = parseInt(hex.substr(0, 2), 16);
  c.green = parseInt(hex.substr(2, 2), 16);
  c.blue = parseInt(hex.substr(4, 2), 16);
  ca.fillColor = c;
  ca.size = 72;
  ca.size = 72 * Math.max(3.6, (s.h || 0) * h) / tf.height;
  if (s.maxw > 0 && tf.width > s.maxw * w) ca.size = ca.size * s.maxw * w / tf.width;
  // Near the middle (and every name/number on the back) the text centres on the piece itself.
  var cx = (role == "back" && kind != "text") || Math.abs(s.cx - 0.5) < 0.12 ? l + w / 2 : l + s.cx * w;
  tf.position = [cx - tf.width / 2, t - s.cy * h + tf.height / 2];
  tf.move(g, ElementPlacement.PLACEATBEGINNING);
  return ca.textFont.family;
}

function jai_open(a) {
  return jai_answer(function () {
    var d = jai_find(a.file);
    if (d) { d.activate(); return {}; }
    var f = new File(a.file);
    if (!f.exists) throw new Error("No such file: " + a.file);
    app.open(f);
    return {};
  });
}

function jai_close(a) {
  return jai_answer(function () {
    var d = jai_find(a.file);
    if (d) d.close(SaveOptions.DONOTSAVECHANGES);
    return {};
  });
}

function jai_scan() {
  return jai_answer(function () {
    var doc = jai_doc(), all = doc.pageItems, pieces = [], top = 0, items = [], i;
    for (i = 0; i < all.length; i++)
      if (jai_isPiece(all[i])) { pieces.push(all[i]); top = Math.max(top, jai_id(all[i])); }
    for (i = 0; i < pieces.length; i++) {
      var p = pieces[i], id = jai_id(p), b = p.geometricBounds;
      if (!id) {
        id = ++top;
        var tag = p.tags.add();
        tag.name = JAI_TAG;
        tag.value = String(id);
      }
      items.push({ id: id, name: p.name, w: (b[2] - b[0]) / 72, h: (b[1] - b[3]) / 72, x: b[0] / 72, y: b[1] / 72 });
    }
    return { items: items };
  });
}

function jai_delete(a) {
  return jai_answer(function () {
    jai_piece(jai_doc(), a.id).remove();
    return {};
  });
}

// Each item's panel (its layer set's background, else its file), vector, art and texts go into
// one group clipped to its piece, stretched to the piece's bounds.
function jai_place(a) {
  return jai_answer(function () {
    var doc = jai_doc(), report = [];
    for (var i = 0; i < a.items.length; i++) {
      var it = a.items[i], piece = jai_piece(doc, it.id), b = piece.geometricBounds, k;
      var l = b[0], t = b[1], w = b[2] - b[0], h = b[1] - b[3], set = it.layers || {};
      jai_clear(doc, "OBTANO " + it.role);
      var g = doc.groupItems.add();
      g.name = "OBTANO " + it.role;
      jai_fit(jai_picture(doc, g, set.background || it.file, "OBTANO " + it.role + " background"), l, t, w, h);
      if (set.vector) {
        try {
          var v = doc.groupItems.createFromFile(new File(set.vector));
          v.name = "OBTANO " + it.role + " vector";
          v.move(g, ElementPlacement.PLACEATBEGINNING);
          jai_fit(v, l, t, w, h);
        } catch (e) { report.push("AI vector not placed on " + it.role + ": " + e.message); }
      }
      var art = set.art || [];
      for (k = 0; k < art.length; k++) {
        var s = art[k];
        jai_fit(jai_picture(doc, g, s.file, "OBTANO " + it.role + " art " + (k + 1) + (s.name ? " - " + s.name : "")),
          l + s.x * w, t - s.y * h, Math.max(0.072, s.w * w), Math.max(0.072, s.h * h));
      }
      var texts = it.texts || [];
      for (k = 0; k < texts.length; k++)
        if (texts[k].text) report.push(texts[k].text + " = " + jai_text(doc, g, it.role, texts[k], k + 1, l, t, w, h, a.fontAi));
      jai_clip(g, piece);
    }
    return { fonts: report };
  });
}

// A logo scaled to fit w x h of the piece (fractions), centred at cx, cy, clipped to the piece.
function jai_logo(a) {
  return jai_answer(function () {
    var doc = jai_doc(), piece = jai_piece(doc, a.id), b = piece.geometricBounds;
    var pw = b[2] - b[0], ph = b[1] - b[3];
    var g = doc.groupItems.add();
    g.name = a.name;
    var p = jai_picture(doc, g, a.file, a.name + " picture");
    var sc = Math.min(a.w * pw / p.width, a.h * ph / p.height), w = p.width * sc, h = p.height * sc;
    jai_fit(p, b[0] + a.cx * pw - w / 2, b[1] - a.cy * ph + h / 2, w, h);
    jai_clip(g, piece);
    return {};
  });
}

// A PNG of the pieces' bounds whose longer side is maxEdge pixels (at most 300 per inch): the
// active artboard is set to those bounds for the export and put back.
function jai_export(a) {
  return jai_answer(function () {
    var doc = jai_doc(), l = 1e9, t = -1e9, r = -1e9, bt = 1e9;
    for (var i = 0; i < a.ids.length; i++) {
      var b = jai_piece(doc, a.ids[i]).geometricBounds;
      l = Math.min(l, b[0]); t = Math.max(t, b[1]); r = Math.max(r, b[2]); bt = Math.min(bt, b[3]);
    }
    var pct = Math.min(a.maxEdge / Math.max(r - l, t - bt), 300 / 72) * 100;
    var board = doc.artboards[doc.artboards.getActiveArtboardIndex()], keep = board.artboardRect;
    var f = new File(a.file);
    if (f.exists) f.remove();
    var o = new ExportOptionsPNG24();
    o.artBoardClipping = true;
    o.antiAliasing = true;
    o.transparency = false;
    o.horizontalScale = pct;
    o.verticalScale = pct;
    board.artboardRect = [l, t, r, bt];
    try { doc.exportFile(f, ExportType.PNG24, o); }
    finally { board.artboardRect = keep; }
    if (!new File(a.file).exists) throw new Error("Illustrator did not write " + a.file);
    return {};
  });
}

function jai_save() {
  return jai_answer(function () {
    jai_doc().save();
    return {};
  });
}
