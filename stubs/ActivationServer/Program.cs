// Stand-in for the vendor's activation server, which can't be had here.
// It refuses every request: each Activate.aspx request gets a one-line "Error:" answer,
// never an activation code, and nothing lets it give one.
using System;
using System.Net;
using System.Text;

namespace ActivationServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Listening on http://localhost:" + args[0] + "/");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				Console.WriteLine(context.Request.Url.PathAndQuery);
				if (context.Request.Url.AbsolutePath.EndsWith("/Activate.aspx"))
				{
					byte[] answer = Encoding.UTF8.GetBytes("Error: License key does not exist");
					context.Response.StatusCode = 200;
					context.Response.OutputStream.Write(answer, 0, answer.Length);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}
	}
}
