/*
 * Drives Photoshop over COM with the same JSON call protocol. Each IHost method builds a
 * dictionary, and Call sends the joined obtano.jsx and agent.jsx scripts plus one function call
 * through DoJavaScript, then parses the JSON reply. Open records the file as jobDoc and Close
 * clears it. While jobDoc is set, every Call first brings that document to the front. Scan
 * converts pixel geometry to inches with Piece.PxPerIn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelAiLayout;

namespace MiroZa
{
	// Photoshop, over COM, reusing the same engine JSON as Corel: Photoshop.Application accepts
	// ExtendScript through DoJavaScript.

	// Open / Close are mandatory — every JSX function assumes a obtanoA_find()d document is
	// active. Call activates the job's own doc when one of our other documents happens to be
	// frontmost, so a command aimed at one file never acts on another.
	// PHOTOSHOP (same engine JSON over COM)
	internal class PsHost : IHost
	{
		private dynamic app;

		private static string script;
		/// <summary>
		/// Path of the document last opened through Open, or null when no job is open; Call uses it
		/// to reactivate the right document.
		/// </summary>
		private string jobDoc;
		public string Name
		{
			get
			{
				return "Photoshop";
			}
		}

		private dynamic App()
		{
			if (app != null)
			{
				try
				{
					// Same liveness probe as the Illustrator host: a throwing call means Photoshop
					// went away, so the reference is dropped and recreated.
					int count = (int)app.Documents.Count;
					return app;
				}
				catch
				{
					app = null;
				}
			}
			Type typeFromProgID = Type.GetTypeFromProgID("Photoshop.Application");
			if (typeFromProgID == null)
			{
				throw new Exception("Photoshop is not installed (no Photoshop.Application).");
			}
			app = Activator.CreateInstance(typeFromProgID);
			try
			{
				// Making Photoshop visible is best effort, and a failure here does not stop the
				// instance from being used.
				app.Visible = true;
			}
			catch
			{
			}
			return app;
		}

		private static string Script
		{
			get
			{
				if (script != null)
				{
					return script;
				}
				string path = Path.Combine(Path.GetDirectoryName(typeof(PsHost).Assembly.Location), "jsx");
				// Both scripts are joined in this order into one cached string, so the functions
				// from both files are defined for every call.
				script = File.ReadAllText(Path.Combine(path, "obtano.jsx")) + "\n" + File.ReadAllText(Path.Combine(path, "agent.jsx"));
				return script;
			}
		}

		private object Call(string fn, object arg)
		{
			// The prefix looks up jobDoc with obtanoA_find and activates it only when a different
			// document is frontmost. It sits in its own try block, so if the lookup fails the
			// active document stays unchanged and the real call still runs.
			string prefix = ((jobDoc == null) ? "" : ("try { var obtanoA__d = obtanoA_find(" + Json.Write(jobDoc) + "); if (obtanoA__d && app.activeDocument !== obtanoA__d) app.activeDocument = obtanoA__d; } catch (obtanoA__e) {}\n"));
			string source = Script + "\n" + prefix + fn + "(" + ((arg == null) ? "" : Json.Write(arg)) + ");";
			string reply = Convert.ToString(App().DoJavaScript(source));
			object o;
			try
			{
				o = Json.Parse(reply);
			}
			catch
			{
				throw new Exception("Photoshop: " + ((reply.Length > 0) ? reply : ("no answer from " + fn)));
			}
			if (!Json.Bool(o, "ok"))
			{
				throw new Exception("Photoshop: " + Json.Str(o, "msg"));
			}
			return o;
		}

		public void Open(string file)
		{
			Call("obtanoA_open", new Dictionary<string, object>
			{
				{ "file", file }
			});
			// jobDoc is set only after the script reports success, so a failed open leaves the
			// previous job document in place.
			jobDoc = file;
		}

		public void Close(string file)
		{
			// The path match is case-insensitive, and jobDoc is cleared before the call, so Call
			// adds no activation prefix for a document that is being closed; closing any other
			// file keeps jobDoc.
			if (jobDoc != null && string.Equals(jobDoc, file, StringComparison.OrdinalIgnoreCase))
			{
				jobDoc = null;
			}
			Call("obtanoA_close", new Dictionary<string, object>
			{
				{ "file", file }
			});
		}

		public List<Piece> Scan()
		{
			object reply = Call("obtanoA_scan", null);
			List<Piece> list = new List<Piece>();
			foreach (object item in Json.Arr(Json.Get(reply, "layers")))
			{
				// Pixel values are divided by Piece.PxPerIn, and y is negated: an item at x = 2 ×
				// PxPerIn and y = PxPerIn gets Left 2 and Top -1.
				list.Add(new Piece
				{
					Id = Convert.ToInt32(Json.Dbl(item, "id")),
					Name = Json.Str(item, "name"),
					Path = Json.Str(item, "path"),
					WIn = Json.Dbl(item, "w") / Piece.PxPerIn,
					HIn = Json.Dbl(item, "h") / Piece.PxPerIn,
					Left = Json.Dbl(item, "x") / Piece.PxPerIn,
					Top = -Json.Dbl(item, "y") / Piece.PxPerIn
				});
			}
			return list;
		}

		public void Delete(int id)
		{
			Call("obtanoA_delete", new Dictionary<string, object>
			{
				{ "id", id }
			});
		}

		// Every item is placed stretch-to-fill; the fonts the script reports are handed back
		// to the caller.
		public void Place(List<CorelAiLayout.CorelSide.PlaceItem> items, List<string> fonts)
		{
			// The target id is sent under the key layerId, where the Illustrator host uses id.
			List<object> list = items.Select((CorelAiLayout.CorelSide.PlaceItem it) => (object)new Dictionary<string, object>
			{
				{ "role", it.Role },
				{
					"file",
					it.File
				},
				{ "layerId", it.TargetId },
				{ "texts", (it.Texts == null) ? new object[0] : ((object)it.Texts) },
				{ "layers", it.Layers }
			}).ToList();
			// Stretch mode and fontAi are fixed for every placement, and the reply's fonts are
			// appended to the caller's list.
			object reply = Call("obtano_place", new Dictionary<string, object>
			{
				{ "mode", "stretch" },
				{ "fontAi", true },
				{ "items", list }
			});
			foreach (object item in Json.Arr(Json.Get(reply, "fonts")))
			{
				fonts.Add(Convert.ToString(item));
			}
		}

		/// <summary>
		/// Centre and size values are passed through unchanged, without the pixel-to-inch
		/// conversion that Scan applies.
		/// </summary>
		public void PlaceLogo(int targetId, string file, string name, double cx, double cy, double w, double h)
		{
			Call("obtanoA_logo", new Dictionary<string, object>
			{
				{ "layerId", targetId },
				{ "file", file },
				{ "name", name },
				{ "cx", cx },
				{ "cy", cy },
				{ "w", w },
				{ "h", h }
			});
		}

		public void Export(IList<int> ids, string file, int maxEdge)
		{
			Call("obtanoA_export", new Dictionary<string, object>
			{
				{
					"ids",
					ids.Cast<object>().ToList()
				},
				{ "file", file },
				{ "maxEdge", maxEdge }
			});
		}

		public void Save(int cdrVersion)
		{
			// cdrVersion is not passed on, so obtanoA_save is called with no argument.
			Call("obtanoA_save", null);
		}
	}
}
