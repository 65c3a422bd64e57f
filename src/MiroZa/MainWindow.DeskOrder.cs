/*
 * Runs the Boss Desk order as a chain of chat questions. Each method posts a message with Bot,
 * offers buttons with Choices, and waits through Ask; the chosen callback then calls the next
 * question. Answers build up in the shared dk fields, and later steps read those fields to decide
 * what to ask or skip, so parts must be settled before layers, and layers before the vector
 * question. DeskSummary turns the fields into a checklist with a credit total. DeskSend copies
 * them and queues the job on a worker thread, posting the result back to the chat through the
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MiroZa {
    partial class MainWindow : Window {

        #region Boss Desk

        // Boss Desk - the order session, driven in chat: each choice prints our question and the
        // boss's answer.

        void DeskAskMockup() {
            // Registers this question with Step, passing a delegate that replays it, so the
            // session can return here.
            Step(DeskAskMockup);
            Bot(L("Boss, can you paste or upload the design picture? 📷"
                    + "\n(drop it here, Ctrl+V, or the clip button)",
                  "Jefe, ¿puedes pegar o subir la imagen del diseño? 📷"
                    + "\n(suéltala aquí, Ctrl+V, o el botón del clip)",
                  "บอสคะ ช่วยวางหรืออัปโหลดรูปแบบดีไซน์หน่อยค่ะ 📷"
                    + "\n(ลากมาวางที่นี่, Ctrl+V หรือปุ่มคลิป)"));
            // Ask takes a handler for typed text and one for a dropped or pasted file. Text typed
            // before the picture still counts as a detail.
            Ask(t => { dkDetails.Add(t); Bot(L("Noted ✅ Now the design picture, boss 📷",
                                                 "Anotado ✅ Ahora la imagen del diseño, jefe 📷",
                                                 "รับทราบค่ะ ✅ ต่อไปขอรูปดีไซน์ค่ะบอส 📷"));
                // The follow-up Ask passes null for text, so from now on only a picture moves the
                // session forward.
                Ask(null, GotDeskMockup); }, GotDeskMockup);
        }

        /// <summary>
        /// Stores the design picture's path, which DeskSummary later shows in its bubble and
        /// DeskSend sends with the job.
        /// </summary>
        void GotDeskMockup(string path) { dkMockup = path; DeskAskMode(); }

        void DeskAskMode() {
            Step(DeskAskMode);
            Bot(L("Nice design! 👍 How should we make it?"
                    + "\n\n🎨 As is - we copy everything on the picture exactly."
                    + "\n🟦 Background only - just the background, no text, numbers or logos."
                    + "\n✏\uFE0F Customized - your own team name and logos on this design.",
                  "¡Qué buen diseño! 👍 ¿Cómo lo hacemos?"
                    + "\n\n🎨 Tal cual - copiamos todo lo de la imagen exactamente."
                    + "\n🟦 Solo el fondo - solo el fondo, sin textos, números ni logos."
                    + "\n✏\uFE0F Personalizado - tu propio nombre de equipo y logos en este diseño.",
                  "ดีไซน์สวยมากค่ะ! 👍 จะให้ทำแบบไหนคะ?"
                    + "\n\n🎨 ตามรูปเลย - ก๊อปทุกอย่างในรูปให้เหมือนเป๊ะ"
                    + "\n🟦 เฉพาะพื้นหลัง - แค่พื้นหลัง ไม่มีตัวหนังสือ ตัวเลข หรือโลโก้"
                    + "\n✏\uFE0F ปรับแต่ง - ใส่ชื่อทีมและโลโก้ของคุณเองบนดีไซน์นี้"));
            // Choices takes label and action pairs. The mode string set here ("asis", "background"
            // or "custom") is compared by exact value in later steps and in the summary.
            Choices(L("🎨 As is - everything", "🎨 Tal cual - todo", "🎨 ตามรูปเลย - ทั้งหมด"), (Action)(() => { dkMode = "asis"; DeskAskParts(); }),
                    L("🟦 Background only", "🟦 Solo el fondo", "🟦 เฉพาะพื้นหลัง"), (Action)(() => { dkMode = "background"; DeskAskParts(); }),
                    L("✏\uFE0F Customized", "✏\uFE0F Personalizado", "✏\uFE0F ปรับแต่ง"), (Action)(() => { dkMode = "custom"; DeskAskParts(); }));
            // Both handlers are null, so typing or dropping a file does nothing here and only a
            // button continues.
            Ask(null, null);
        }

        // which parts of the garment to generate (asked only for garments with sleeves)
        void DeskAskParts() {
            // Garments without sleeves skip the question and are treated as "all", so GenCr and
            // the summary always get a valid parts value.
            if (!DeskHasSleeves) { dkParts = "all"; DeskAfterParts(); return; }
            Step(DeskAskParts);
            Bot(L("What should I generate, boss? 🎨", "¿Qué genero, jefe? 🎨", "จะให้สร้างส่วนไหนคะบอส? 🎨"));
            // Each label ends with GenLabel for its parts value, so the button shows the same
            // figure the summary shows for that choice.
            Choices(L("All - front, back & sleeves (", "Todo - frente, espalda y mangas (", "ทั้งหมด - หน้า หลัง และแขน (") + GenLabel("all") + ")", (Action)(() => { dkParts = "all"; DeskAfterParts(); }),
                    L("Front & back only (", "Solo frente y espalda (", "เฉพาะหน้าและหลัง (") + GenLabel("body") + ")", (Action)(() => { dkParts = "body"; DeskAfterParts(); }),
                    L("Sleeves only (", "Solo mangas (", "เฉพาะแขน (") + GenLabel("sleeves") + ")", (Action)(() => { dkParts = "sleeves"; DeskAfterParts(); }));
            Ask(null, null);
        }
        void DeskAfterParts() {
            // Background-only orders are never layered. Setting "none" keeps the layer line out of
            // the total, and the summary omits that line for this mode.
            if (dkMode == "background") { dkLayer = "none"; DeskAfterLayer(); return; }   // background - flat only
            DeskAskLayer();
        }

        // Whether to layerize - each choice shows the credits it costs.
        void DeskAskLayer() {
            Step(DeskAskLayer);
            // This is true only for garments with sleeves when the body is not the only thing
            // generated. Because the sleeves-only case is checked first, this branch runs only for
            // parts "all".
            bool besideSleeves = DeskHasSleeves && dkParts != "body";
            // The exact garment name is matched. The same string is checked again in DeskSummary,
            // so the two must stay in step.
            bool basketball = dkGarment == "Basketball Set (Upper & Lower)";
            Bot(L("Layerize it too, boss? 🧩 The art, text and logos each on its own layer - done in the same run.",
                  "¿También en capas, jefe? 🧩 El arte, los textos y los logos cada uno en su capa - en la misma pasada.",
                  "แยกเลเยอร์ด้วยไหมคะบอส? 🧩 ลาย ตัวหนังสือ และโลโก้ แยกเลเยอร์ของตัวเอง - ทำในรอบเดียวกันเลย"));
            // The numbers passed to LayerOpt here are passed again to LayerCr in the summary for
            // the same dkLayer value, so a change must be made in both places.
            if (basketball) {
                Choices(LayerOpt("Upper & lower", "Arriba y abajo", "บน + ล่าง", 9, 3), (Action)(() => { dkLayer = "all"; DeskAfterLayer(); }),
                        LayerOpt("Upper only", "Solo arriba", "เฉพาะตัวบน", 9, 0), (Action)(() => { dkLayer = "upper"; DeskAfterLayer(); }),
                        LayerOpt("Lower only", "Solo abajo", "เฉพาะตัวล่าง", 3, 0), (Action)(() => { dkLayer = "lower"; DeskAfterLayer(); }),
                        LayerNo(), (Action)(() => { dkLayer = "none"; DeskAfterLayer(); }));
            } else if (dkParts == "sleeves") {
                // When only sleeves are generated, the only layer offer is sleeves.
                Choices(LayerOpt("Yes - layerize sleeves", "Sí - mangas en capas", "ใช่ - แยกเลเยอร์แขน", 3, 0), (Action)(() => { dkLayer = "sleeves"; DeskAfterLayer(); }),
                        LayerNo(), (Action)(() => { dkLayer = "none"; DeskAfterLayer(); }));
            } else if (besideSleeves) {
                // Here dkLayer "all" means body plus sleeves. For basketball sets the same value
                // means upper and lower, which is why the summary tests the garment before reading
                // "all".
                Choices(LayerOpt("Body + sleeves", "Cuerpo + mangas", "ตัวเสื้อ + แขน", 9, 3), (Action)(() => { dkLayer = "all"; DeskAfterLayer(); }),
                        LayerOpt("Body only", "Solo cuerpo", "เฉพาะตัวเสื้อ", 9, 0), (Action)(() => { dkLayer = "body"; DeskAfterLayer(); }),
                        LayerOpt("Sleeves only", "Solo mangas", "เฉพาะแขน", 3, 0), (Action)(() => { dkLayer = "sleeves"; DeskAfterLayer(); }),
                        LayerNo(), (Action)(() => { dkLayer = "none"; DeskAfterLayer(); }));
            } else {
                // This covers garments without sleeves and front-and-back-only orders. Shorts get
                // the smaller figure, and every other garment gets the larger one.
                Choices(LayerOpt("Yes - layerize", "Sí - en capas", "ใช่ - แยกเลเยอร์", IsShorts(dkGarment) ? 3 : 9, 0), (Action)(() => { dkLayer = "body"; DeskAfterLayer(); }),
                        LayerNo(), (Action)(() => { dkLayer = "none"; DeskAfterLayer(); }));
            }
            Ask(null, null);
        }

        // continue past the layer question (or skip it - background option)
        void DeskAfterLayer() {
            // If DeskVectorOffered is true, DeskAskVector leads straight to the details question.
            // Team and logo questions are therefore reached only on this no-vector path, and only
            // in custom mode.
            if (DeskVectorOffered) DeskAskVector();
            else { dkVector = "none"; if (dkMode == "custom") DeskAskTeam(); else DeskAskDetails(false); }
        }

        // Background as an AI vector layer
        void DeskAskVector() {
            Step(DeskAskVector);
            // Both the button prices and the summary multiply the same DeskVectorParts count by
            // CrVector, so they show the same amount.
            int parts = DeskVectorParts();
            // The per-part figure and the totals both use CrVector, as the summary does.
            // For example, 3 parts shows 30 CR.
            string cost = " (" + CrVector + L(" CR a part = ", " CR por parte = ", " CR ต่อชิ้น = ") + parts * CrVector + " CR)";
            Bot(L("Want the BACKGROUND as an AI VECTOR too, boss? ✒\uFE0F Background only - text and logos stay as they are. It comes as its own vector layer (SVG) above the picture - best for flat colours. " + CrVector + " CR a part (" + parts + " parts = " + parts * CrVector + " CR).",
                  "¿Quieres el fondo también en VECTOR con IA, jefe? ✒\uFE0F Viene en su propia capa vectorial (SVG) sobre la imagen - ideal para colores planos. " + CrVector + " CR por parte (" + parts + " partes = " + parts * CrVector + " CR).",
                  "อยากได้พื้นหลังเป็น AI VECTOR ด้วยไหมคะบอส? ✒\uFE0F จะได้เป็นเลเยอร์เวกเตอร์ (SVG) แยกอยู่เหนือรูป - เหมาะกับสีเรียบ " + CrVector + " CR ต่อชิ้น (" + parts + " ชิ้น = " + parts * CrVector + " CR)"));
            // Each button appends the cost string built above. All three choices continue to
            // DeskAskDetails(false).
            Choices(L("✒\uFE0F Yes - detailed vector", "✒\uFE0F Sí - vector detallado", "✒\uFE0F ใช่ - เวกเตอร์ละเอียด") + cost, (Action)(() => { dkVector = "default"; DeskAskDetails(false); }),
                    L("✒\uFE0F Yes - simple vector (fewer shapes)", "✒\uFE0F Sí - vector simple (menos formas)", "✒\uFE0F ใช่ - เวกเตอร์แบบง่าย (รูปทรงน้อยลง)") + cost, (Action)(() => { dkVector = "simple"; DeskAskDetails(false); }),
                    L("No vector", "Sin vector", "ไม่เอาเวกเตอร์"), (Action)(() => { dkVector = "none"; DeskAskDetails(false); }));
            Ask(null, null);
        }

        void DeskAskTeam() {
            Step(DeskAskTeam);
            Bot(L("Now, what is the team name? 🏷 (type it)", "Ahora, ¿cuál es el nombre del equipo? 🏷 (escríbelo)", "ต่อไป ชื่อทีมคืออะไรคะ? 🏷 (พิมพ์มาเลยค่ะ)"));
            // The button stores an empty team name, which the summary shows as "(none)". Typing
            // instead stores the text as the team name.
            Choices(L("No team name", "Sin nombre de equipo", "ไม่มีชื่อทีม"), (Action)(() => { dkTeam = ""; DeskAskLogo(true); }));
            Ask(t => { dkTeam = t; DeskAskLogo(true); }, null);
        }

        // pending logos ask for position one at a time: drop the picture, then click where it goes
        void DeskAskLogo(bool first) {
            // The delegate captures first, so replaying this step asks the same form of the
            // question.
            Step(() => DeskAskLogo(first));
            Bot(first ? L("Logos to put? 🔰 Drop, paste or upload each logo (one at a time), then choose where it goes.",
                          "¿Logos para poner? 🔰 Suelta, pega o sube cada logo (uno a la vez) y luego elige dónde va.",
                          "มีโลโก้ที่จะใส่ไหมคะ? 🔰 ลาก วาง หรืออัปโหลดทีละโลโก้ แล้วเลือกตำแหน่งค่ะ")
                      : L("Another logo? Drop it, boss, or press below.", "¿Otro logo? Suéltalo, jefe, o pulsa abajo.", "มีโลโก้อีกไหมคะ? ส่งมาได้เลยค่ะบอส หรือกดปุ่มด้านล่าง"));
            // The button reads "No logos" only on the first ask with no logos collected. Otherwise
            // it reads "That's all the logos". Either way it moves on to details.
            Choices(first && dkLogos.Count == 0
                    ? L("🚫 No logos", "🚫 Sin logos", "🚫 ไม่มีโลโก้") : L("✅ That's all the logos", "✅ Esos son todos los logos", "✅ มีโลโก้แค่นี้ค่ะ"), (Action)(() => DeskAskDetails(false)));
            // Only a file advances this step. Its path waits in dkPendingLogo until a position is
            // chosen in DeskAskSpot.
            Ask(null, path => { dkPendingLogo = path; DeskAskSpot(); });
        }

        void DeskAskSpot() {
            Step(DeskAskSpot);
            Bot(L("Got it ✅ Where should this logo go?", "Entendido ✅ ¿Dónde va este logo?", "ได้เลยค่ะ ✅ โลโก้นี้จะให้ไว้ตรงไหนคะ?"));
            var btns = new List<object>();
            // Builds one numbered button per entry in Designer.SpotOrder, with 1-based numbers.
            // For example, the third spot reads "3 " plus its label.
            for (int i = 0; i < Designer.SpotOrder.Length; i++) {
                // id and label are declared inside the loop, so each button's closure keeps its
                // own spot rather than the last one.
                string id = Designer.SpotOrder[i], label = SpotLabel(i);
                btns.Add((i + 1) + " " + label);
                btns.Add((Action)(() => {
                    // Each logo is stored as a pair of picture path and spot id. The summary maps
                    // the id back to its label with Array.IndexOf on SpotOrder.
                    dkLogos.Add(new[] { dkPendingLogo, id });
                    // The count is read after the Add, so the second logo placed is announced as
                    // "Logo 2".
                    Bot("✅ " + L("Logo ", "Logo ", "โลโก้ ") + dkLogos.Count + " → " + label);
                    // Returns to the logo question in its "another logo" form, so logos are
                    // collected one at a time until the boss presses the finish button.
                    DeskAskLogo(false);
                }));
            }
            Choices(btns.ToArray());
            Ask(null, null);
        }

        void DeskAskDetails(bool again) {
            Step(() => DeskAskDetails(again));
            // A repeat ask gets a short prompt. The first ask wording depends on the mode chosen
            // earlier.
            Bot(again ? L("Noted ✅ Other details?", "Anotado ✅ ¿Otros detalles?", "รับทราบค่ะ ✅ มีรายละเอียดอื่นอีกไหมคะ?")
                      : dkMode == "asis" ? L("Got it ✅ We will copy the design exactly as it is.\n\nLastly, anything else? ✏\uFE0F (player names & numbers, sizes - just type it)",
                                             "Entendido ✅ Copiaremos el diseño tal cual.\n\nPor último, ¿algo más? ✏\uFE0F (nombres y números de jugadores, tallas - solo escríbelo)",
                                             "ได้เลยค่ะ ✅ จะทำตามดีไซน์ให้เหมือนเป๊ะเลยค่ะ\n\nสุดท้าย มีอะไรเพิ่มเติมไหมคะ? ✏\uFE0F (ชื่อและเบอร์ผู้เล่น ไซซ์ - พิมพ์มาได้เลย)")
                      : dkMode == "background" ? L("Got it ✅ Background of the design only - no text, numbers or logos.\n\nLastly, anything else? ✏\uFE0F (colors, changes, sizes - just type it)",
                                                   "Entendido ✅ Solo el fondo del diseño - sin textos, números ni logos.\n\nPor último, ¿algo más? ✏\uFE0F (colores, cambios, tallas - solo escríbelo)",
                                                   "ได้เลยค่ะ ✅ เฉพาะพื้นหลังของดีไซน์ - ไม่มีตัวหนังสือ ตัวเลข หรือโลโก้\n\nสุดท้าย มีอะไรเพิ่มเติมไหมคะ? ✏\uFE0F (สี การแก้ไข ไซซ์ - พิมพ์มาได้เลย)")
                      : L("Lastly, can you add other details? ✏\uFE0F (colors, changes to the design, player name & number - just type it)",
                          "Por último, ¿puedes añadir otros detalles? ✏\uFE0F (colores, cambios al diseño, nombre y número del jugador - solo escríbelo)",
                          "สุดท้าย มีรายละเอียดอื่นเพิ่มไหมคะ? ✏\uFE0F (สี การแก้ดีไซน์ ชื่อและเบอร์ผู้เล่น - พิมพ์มาได้เลย)"));
            Choices(L("✅ That's all", "✅ Eso es todo", "✅ แค่นี้ค่ะ"), (Action)DeskAskClient);
            // Each typed line is appended to dkDetails, and the question repeats as a repeat ask.
            // Any number of lines can be added until "That's all".
            Ask(t => { dkDetails.Add(t); DeskAskDetails(true); }, null);
        }

        void DeskAskClient() {
            Step(DeskAskClient);
            Bot(L("Who is it for, boss? (type the client's name)", "¿Para quién es, jefe? (escribe el nombre del cliente)", "ออเดอร์นี้ของใครคะบอส? (พิมพ์ชื่อลูกค้า)"));
            // Skip leaves dkClient as it is. When it is empty, the summary shows "Walk-in".
            Choices(L("Skip", "Omitir", "ข้าม"), (Action)DeskSummary);
            Ask(t => { dkClient = t; DeskSummary(); }, null);
        }

        // the whole order with its credit cost, for the boss to check before sending
        void DeskSummary() {
            Step(DeskSummary);
            string none = L("(none)", "(ninguno)", "(ไม่มี)");
            // Any dkApp other than "photoshop" or "illustrator" is shown as CorelDRAW. Any mode
            // other than "asis" or "background" is shown as Customized.
            var lines = new List<string> {
                L("Client: ", "Cliente: ", "ลูกค้า: ") + (dkClient.Length > 0 ? dkClient : L("Walk-in", "En tienda", "หน้าร้าน")),
                L("Garment: ", "Prenda: ", "เสื้อผ้า: ") + dkGarment,
                L("Program: ", "Programa: ", "โปรแกรม: ") + (dkApp == "photoshop" ? "Photoshop (.psd)" : dkApp == "illustrator" ? "Illustrator (.ai)" : "CorelDRAW (.cdr)"),
                L("How: ", "Cómo: ", "แบบ: ") + (dkMode == "asis" ? L("As is - everything", "Tal cual - todo", "ตามรูปเลย - ทั้งหมด")
                                                : dkMode == "background" ? L("Background only", "Solo el fondo", "เฉพาะพื้นหลัง")
                                                : L("Customized", "Personalizado", "ปรับแต่ง"))
            };
            // The parts line appears only for garments with sleeves, matching the cases where
            // DeskAskParts actually asked.
            if (DeskHasSleeves)
                lines.Add(L("Generate: ", "Generar: ", "สร้าง: ")
                    + (dkParts == "body" ? L("front & back only (", "solo frente y espalda (", "เฉพาะหน้าและหลัง (") + GenLabel("body") + ")"
                     : dkParts == "sleeves" ? L("sleeves only (", "solo mangas (", "เฉพาะแขน (") + GenLabel("sleeves") + ")"
                     : L("all - front, back & sleeves (", "todo - frente, espalda y mangas (", "ทั้งหมด - หน้า หลัง และแขน (") + GenLabel("all") + ")"));
            // The basketball test must come before the plain "all" test, or an upper-and-lower
            // choice would be shown as body plus sleeves.
            if (dkMode != "background")
                lines.Add(L("Layerize: ", "Capas: ", "แยกเลเยอร์: ")
                    + (dkLayer == "all" && dkGarment == "Basketball Set (Upper & Lower)" ? L("upper & lower (", "arriba y abajo (", "บน + ล่าง (") + LayerCr(9, 3)
                     : dkLayer == "upper" ? L("upper only (", "solo arriba (", "เฉพาะตัวบน (") + LayerCr(9, 0)
                     : dkLayer == "lower" ? L("lower only (", "solo abajo (", "เฉพาะตัวล่าง (") + LayerCr(3, 0)
                     : dkLayer == "all" ? L("body + sleeves (", "cuerpo + mangas (", "ตัวเสื้อ + แขน (") + LayerCr(9, 3)
                     : dkLayer == "body" ? L("yes (", "sí (", "ใช่ (") + LayerCr(IsShorts(dkGarment) ? 3 : 9, 0)
                     : dkLayer == "sleeves" ? L("sleeves only (", "solo mangas (", "เฉพาะแขน (") + LayerCr(3, 0)
                     : L("no - flat", "no - plano", "ไม่ - แบบเรียบ")));
            // The vector line appears only when the vector question could be asked. Its price uses
            // the same DeskVectorParts times CrVector as the question.
            if (DeskVectorOffered)
                lines.Add(L("AI vector (background): ", "Vector IA: ", "AI เวกเตอร์: ")
                    + (dkVector == "default" ? L("yes - detailed (", "sí - detallado (", "ใช่ - ละเอียด (") + DeskVectorParts() * CrVector + " CR)"
                     : dkVector == "simple" ? L("yes - simple (", "sí - simple (", "ใช่ - แบบง่าย (") + DeskVectorParts() * CrVector + " CR)"
                     : L("no", "no", "ไม่")));
            // Team name and logos are listed only for custom orders, the only mode whose path can
            // ask for them.
            if (dkMode == "custom") {
                lines.Add(L("Team name: ", "Nombre del equipo: ", "ชื่อทีม: ") + (dkTeam.Length > 0 ? dkTeam : none));
                lines.Add(L("Logos: ", "Logos: ", "โลโก้: ") + (dkLogos.Count == 0 ? none
                    : string.Join(", ", dkLogos.Select(l => SpotLabel(Array.IndexOf(Designer.SpotOrder, l[1]))))));
            }
            // Details typed at any step, including text sent before the picture, are joined with "
            // / ".
            lines.Add(L("Details: ", "Detalles: ", "รายละเอียด: ") + (dkDetails.Count > 0 ? string.Join(" / ", dkDetails) : none));
            // The total adds the generation cost for dkParts, the vector cost (only if offered and
            // not "none"), and a layer cost. "all" adds CrLayerAll, any other layered value adds
            // 51, and "none" adds 0. Example: parts "all", a 3-part vector and layer "body" give
            // GenCr("all") + 3 × CrVector + 51.
            int total = GenCr(dkParts)
                      + (DeskVectorOffered && dkVector != "none" ? DeskVectorParts() * CrVector : 0)
                      + (dkLayer == "all" ? CrLayerAll
                         : dkLayer == "body" || dkLayer == "upper" ? 51
                         : dkLayer == "sleeves" || dkLayer == "lower" ? 51 : 0);
            lines.Add("────────────");
            lines.Add(L("💰 Total cost: ", "💰 Costo total: ", "💰 ค่าใช้จ่ายรวม: ") + total + " CR");
            // A negative credit count shows as "?" with no warning. The warning appears only when
            // credits are known and below the total. Example: 40 CR against a 60 CR total shows
            // the warning with "about 60 CR".
            int credits = CorelAiLayout.Account.Credits;
            lines.Add(L("Your credits: ", "Tus créditos: ", "เครดิตของคุณ: ")
                + (credits >= 0 ? credits + " CR" : "?")
                + (credits >= 0 && credits < total
                    ? L("  ⚠\uFE0F not enough for this (about ", "  ⚠\uFE0F no alcanza para esto (unos ", "  ⚠\uFE0F ไม่พอสำหรับออเดอร์นี้ (ประมาณ ") + total
                      + L(" CR) - top up on Design Grabber first", " CR) - recarga en Design Grabber primero", " CR) - เติมเครดิตใน Design Grabber ก่อนนะคะ")
                    : ""));
            // Posts the checklist as one bubble together with the design picture stored in
            // dkMockup.
            AddBubble(L("Here is the order 👇 Please check it, boss.", "Este es el pedido 👇 Por favor revísalo, jefe.", "นี่คือออเดอร์ค่ะ 👇 กรุณาตรวจสอบนะคะบอส")
                      + "\n\n" + string.Join("\n", lines), dkMockup, false);
            // Sending queues the job. "Start over" calls DeskStart to begin a new session.
            Choices(L("🎨 Send order", "🎨 Enviar pedido", "🎨 ส่งออเดอร์"), (Action)DeskSend,
                    L("↺ Start over", "↺ Empezar de nuevo", "↺ เริ่มใหม่"), (Action)DeskStart);
            Ask(null, null);
        }

        // queue the order on a background thread; the answer comes back in chat
        void DeskSend() {
            // Sending needs an account that is signed in. Otherwise the session moves to the login
            // step and nothing is queued.
            if (!CorelAiLayout.Account.SignedIn) { DeskAskLogin(); return; }
            // Clears the saved steps and disables the back button, so the boss cannot go back into
            // an order that is already being sent.
            dkSteps.Clear();
            backBtn.IsEnabled = false;
            Bot(L("Sending it to the designer… ⏳", "Enviándolo al diseñador… ⏳", "กำลังส่งให้นักออกแบบค่ะ… ⏳"));
            // Copies every field into locals before the thread starts, so the worker sends this
            // order even if a new session changes the dk fields.
            string client = dkClient, app = dkApp, garment = dkGarment, mode = dkMode, mockup = dkMockup,
                   team = dkTeam, parts = dkParts, layer = dkLayer;
            // The vector choice is sent only when the vector was offered. Otherwise "none" is
            // sent, whatever dkVector still holds.
            string vector = DeskVectorOffered ? dkVector : "none";
            // The lists are copied with ToList, so later logo or detail edits on the UI thread do
            // not reach the worker.
            var logos = dkLogos.ToList();
            var details = dkDetails.ToList();
            // A background thread does not keep the process alive on exit. Its name marks it as
            // the order sender.
            new Thread(() => {
                try {
                    // NewDeskJob runs on this worker thread, so a slow queue call does not block
                    // the chat.
                    Job j = Agent.NewDeskJob(client, app, garment, mode, mockup, team, logos, details, parts, layer, null, vector);
                    // Chat, job list and selection are window state, so these updates are posted
                    // back to the UI thread with BeginInvoke.
                    Dispatcher.BeginInvoke((Action)(() => {
                        // Records the job's status in dkJobs under its id.
                        dkJobs[j.Id] = j.Status;
                        // The follow-up line depends on Agent.Running. If the agent is stopped,
                        // the boss is told to press Start.
                        Bot(L("Thank you! Order #", "¡Gracias! El pedido #", "ขอบคุณค่ะ! ออเดอร์ #") + j.Id
                            + L(" is in line ✅", " está en fila ✅", " เข้าคิวแล้ว ✅")
                            + (Agent.Running
                                ? L("\nDesigning soon 🎨 (about 2–4 minutes) - the preview comes here.",
                                    "\nSe diseña pronto 🎨 (unos 2–4 minutos) - la vista previa llega aquí.",
                                    "\nกำลังจะออกแบบค่ะ 🎨 (ประมาณ 2–4 นาที) - ตัวอย่างจะส่งมาที่นี่")
                                : L("\n⚠\uFE0F The agent is stopped: press ▶ Start to design it.",
                                    "\n⚠\uFE0F El agente está detenido: pulsa ▶ Start para diseñarlo.",
                                    "\n⚠\uFE0F เอเจนต์หยุดอยู่: กด ▶ Start เพื่อเริ่มออกแบบค่ะ")));
                        // Selects the new job and refreshes the window so it is shown.
                        selectedId = j.Id;
                        Refresh();
                        Choices(L("＋ Another order", "＋ Otro pedido", "＋ ออเดอร์ถัดไป"), (Action)DeskStart);
                    }));
                } catch (Exception ex) {
                    // Any exception from creating the job is reported in the chat on the UI
                    // thread, with its message.
                    Dispatcher.BeginInvoke((Action)(() => {
                        Bot(L("Sorry, I could not make the order: ", "Lo siento, no pude hacer el pedido: ", "ขอโทษค่ะ สร้างออเดอร์ไม่สำเร็จ: ") + ex.Message);
                        // "Try again" reopens the summary. The order fields are unchanged, so the
                        // same order can be sent again.
                        Choices(L("↺ Try again", "↺ Intentar de nuevo", "↺ ลองอีกครั้ง"), (Action)DeskSummary);
                    }));
                }
            }) { IsBackground = true, Name = "desk-order" }.Start();
        }

        #endregion
    }
}
