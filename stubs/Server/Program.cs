// Stand-in of the app's backend: the program, its HTTP listener and the reading of a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// The tests read the state the server keeps (push tokens, region events).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Core.Tests")]

namespace Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: Server <port> [contentDir]");
				return 2;
			}
			var backend = Start(port, args.Length > 1 ? args[1] : null);
			Console.WriteLine("listening on " + backend.Root);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		// Port 0 picks a free port; contentDir null means "content" beside the executable.
		public static Backend Start(int port, string contentDir)
		{
			return new Backend(port, contentDir ?? Path.Combine(AppContext.BaseDirectory, "content"));
		}
	}

	public sealed class Backend : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly object gate = new object();
		internal readonly Store Store;
		public int Port { get; }
		public string Root { get; }
		public string ContentDir { get; }

		public Backend(int port, string contentDir)
		{
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
			Root = "http://127.0.0.1:" + port + "/";
			ContentDir = contentDir;
			Store = new Store(contentDir, Root);
			listener.Prefixes.Add(Root);
			listener.Start();
			Task.Run(Loop);
		}

		async Task Loop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = await listener.GetContextAsync(); }
				catch { break; }
				_ = Task.Run(() => Serve(ctx));
			}
		}

		void Serve(HttpListenerContext ctx)
		{
			try
			{
				var raw = ctx.Request.RawUrl ?? "/";
				int q = raw.IndexOf('?');
				var path = Regex.Replace(Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)), "/+", "/").Trim('/');
				if (path.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
				{
					ServeFile(ctx, path.Substring(6));
					return;
				}
				var req = new Req { Path = path, Headers = ctx.Request.Headers, S = Store };
				Req.AddQuery(req.P, q < 0 ? "" : raw.Substring(q + 1));
				Req.AddQuery(req.P, Encoding.UTF8.GetString(ReadBody(ctx.Request)));
				object reply;
				int status = 200;
				lock (gate)
				{
					try
					{
						req.User = Store.Authed(req.H("c3-userauth"));
						reply = Endpoints.Handle(req);
					}
					catch (UnauthorizedAccessException ex)
					{
						status = 403;
						reply = Nodes.Error(ex.Message);
					}
					catch (Exception ex)
					{
						Console.Error.WriteLine(ex);
						reply = Nodes.Error("Server error: " + ex.Message);
					}
				}
				var text = reply as string ?? JsonConvert.SerializeObject(reply, Formatting.None);
				Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(text));
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				try { ctx.Response.Abort(); } catch { }
			}
		}

		static byte[] ReadBody(HttpListenerRequest request)
		{
			var ms = new MemoryStream();
			request.InputStream.CopyTo(ms);
			var body = ms.ToArray();
			if (body.Length < 2 || body[0] != 0x1f || body[1] != 0x8b)
				return body;
			var plain = new MemoryStream();
			using (var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
				gz.CopyTo(plain);
			return plain.ToArray();
		}

		void ServeFile(HttpListenerContext ctx, string name)
		{
			var file = Path.Combine(ContentDir, "files", Path.GetFileName(name));
			if (!File.Exists(file))
			{
				Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
				return;
			}
			var ext = Path.GetExtension(file).ToLowerInvariant();
			var type = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "application/octet-stream";
			Send(ctx, 200, type, File.ReadAllBytes(file));
		}

		static void Send(HttpListenerContext ctx, int status, string type, byte[] data)
		{
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = type;
			ctx.Response.ContentLength64 = data.Length;
			ctx.Response.OutputStream.Write(data, 0, data.Length);
			ctx.Response.Close();
		}

		// For tests: changes the content, putting the node given as JSON (null removes the node with that ID).
		public void SetNode(string id, string json)
		{
			lock (gate)
				Store.Set(id, json == null ? null : JObject.Parse(json));
		}

		public void Stop()
		{
			try { listener.Stop(); listener.Close(); } catch { }
		}

		public void Dispose() => Stop();
	}

	// One request: its path, its parameters (query string and form body), headers and the user its auth header names.
	class Req
	{
		public string Path;
		public Dictionary<string, string> P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public System.Collections.Specialized.NameValueCollection Headers;
		public Store S;
		public User User;
		Dictionary<string, string> controls;

		public string this[string key] => P.TryGetValue(key, out var v) ? v : null;
		public string H(string key) => Headers?[key] ?? this[key];
		public bool Authed => User != null;

		// c3-controlvals: control node ID -> value.
		public Dictionary<string, string> Controls
		{
			get
			{
				if (controls == null)
				{
					controls = new Dictionary<string, string>();
					AddQuery(controls, this["c3-controlvals"] ?? "");
				}
				return controls;
			}
		}

		public string Control(string id) => id != null && Controls.TryGetValue(id, out var v) ? v : null;

		public static void AddQuery(Dictionary<string, string> into, string query)
		{
			var nv = HttpUtility.ParseQueryString(query);
			foreach (string key in nv.AllKeys)
				if (key != null)
					into[key] = nv[key];
		}
	}
}
