/*
 * Drives Illustrator over COM by sending ExtendScript text through DoJavaScript and reading back a
 * JSON reply. Each public IHost method packs its arguments into a dictionary and goes through
 * Call. Call prepends the cached ai.jsx script, invokes the named jai_ function, and turns an
 * unparseable or not-ok reply into an exception. App keeps one COM instance and rebuilds it when
 * the old one stops answering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelAiLayout;

namespace MiroZa
{
	// Illustrator, over COM: Illustrator.Application accepts ExtendScript through
	// DoJavaScript, so it is driven with the same JSON call protocol as Photoshop.
	// ILLUSTRATOR (same engine)
	internal class AiHost : IHost
	{
		/// <summary>
		/// Cached COM automation object; null until first use or after a failed liveness probe.
		/// </summary>
		private dynamic app;

		private static string script;
		public string Name
		{
			get
			{
				return "Illustrator";
			}
		}

		private dynamic App()
		{
			if (app != null)
			{
				try
				{
					// Reading Documents.Count is a cheap probe: if Illustrator was closed the call
					// throws, and the catch drops the stale reference so a fresh instance is
					// created below.
					int count = (int)app.Documents.Count;
					return app;
				}
				catch
				{
					app = null;
				}
			}
			Type typeFromProgID = Type.GetTypeFromProgID("Illustrator.Application");
			if (typeFromProgID == null)
			{
				throw new Exception("Illustrator is not installed (no Illustrator.Application).");
			}
			app = Activator.CreateInstance(typeFromProgID);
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
				// Read once per process from the jsx folder beside the assembly and kept in a
				// static field, so changes to ai.jsx are picked up only after a restart.
				script = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(AiHost).Assembly.Location), "jsx", "ai.jsx"));
				return script;
			}
		}

		private object Call(string fn, object arg)
		{
			// For example, Call("jai_delete", {id: 5}) sends the whole script followed by
			// jai_delete( plus the JSON of the dictionary and ");", while a null arg gives an
			// empty argument list.
			string source = Script + "\n" + fn + "(" + ((arg == null) ? "" : Json.Write(arg)) + ");";
			string reply = Convert.ToString(App().DoJavaScript(source));
			object o;
			try
			{
				o = Json.Parse(reply);
			}
			catch
			{
				// A reply that is not JSON is reported verbatim, and an empty reply is reported as
				// no answer from the function name.
				throw new Exception("Illustrator: " + ((reply.Length > 0) ? reply : ("no answer from " + fn)));
			}
			if (!Json.Bool(o, "ok"))
			{
				// The script signals failure with ok false and a msg field, which becomes the
				// exception text.
				throw new Exception("Illustrator: " + Json.Str(o, "msg"));
			}
			return o;
		}

		public void Open(string file)
		{
			Call("jai_open", new Dictionary<string, object>
			{
				{ "file", file }
			});
		}

		public void Close(string file)
		{
			Call("jai_close", new Dictionary<string, object>
			{
				{ "file", file }
			});
		}

		public List<Piece> Scan()
		{
			object reply = Call("jai_scan", null);
			List<Piece> list = new List<Piece>();
			// Sizes and positions are taken exactly as the script reports them, with no unit
			// conversion, unlike the Photoshop host.
			foreach (object item in Json.Arr(Json.Get(reply, "items")))
			{
				list.Add(new Piece
				{
					Id = Convert.ToInt32(Json.Dbl(item, "id")),
					Name = Json.Str(item, "name"),
					Path = Json.Str(item, "name"),
					WIn = Json.Dbl(item, "w"),
					HIn = Json.Dbl(item, "h"),
					Left = Json.Dbl(item, "x"),
					Top = Json.Dbl(item, "y")
				});
			}
			return list;
		}

		public void Delete(int id)
		{
			Call("jai_delete", new Dictionary<string, object>
			{
				{ "id", id }
			});
		}

		public void Place(List<CorelAiLayout.CorelSide.PlaceItem> items, List<string> fonts)
		{
			// A null Texts list is sent as an empty array, so the script receives an array for
			// every item.
			List<object> list = items.Select((CorelAiLayout.CorelSide.PlaceItem it) => (object)new Dictionary<string, object>
			{
				{ "role", it.Role },
				{
					"file",
					it.File
				},
				{ "id", it.TargetId },
				{ "texts", (it.Texts == null) ? new object[0] : ((object)it.Texts) },
				{ "layers", it.Layers }
			}).ToList();
			object reply = Call("jai_place", new Dictionary<string, object>
			{
				{ "fontAi", true },
				{ "items", list }
			});
			// Font names reported by the script are appended to the caller's list rather than
			// replacing its contents.
			foreach (object item in Json.Arr(Json.Get(reply, "fonts")))
			{
				fonts.Add(Convert.ToString(item));
			}
		}

		public void PlaceLogo(int targetId, string file, string name, double cx, double cy, double w, double h)
		{
			Call("jai_logo", new Dictionary<string, object>
			{
				{ "id", targetId },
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
			Call("jai_export", new Dictionary<string, object>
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
			// cdrVersion is not passed on, so jai_save is called with no argument.
			Call("jai_save", null);
		}
	}
}
