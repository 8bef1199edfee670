/*
 * Tests MsgModule.Send end to end against a real aiosmtpd receiver, which xUnit creates once and
 * shares across all tests of the class. The fixture starts python3 with a Mailbox handler writing
 * into a fresh temp folder, polls the port until it accepts a connection, and on dispose kills the
 * process and deletes the folder. Because every test shares one mailbox, each sends to its own
 * address and then finds its mail by that address. Settings changed through SetAppSetting are put
 * back in finally blocks, so later tests again see TestXML.xml and send_emails ON.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace ObneRex
{
	// a real SMTP receiver (aiosmtpd) on the port of App.config, storing each message as a file in its folder new/
	public class SmtpReceiver : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own mailbox
		/// folder.
		/// </summary>
		public readonly string mail_dir = Path.Combine(Path.GetTempPath(), "msglib_mail_" + Guid.NewGuid().ToString("N"));
		private readonly Process receiver;

		public SmtpReceiver()
		{
			// templates and attachments are found relative to the current directory
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			receiver = Process.Start(new ProcessStartInfo("/usr/bin/python3",
				"-m aiosmtpd -n -l 127.0.0.1:2526 -c aiosmtpd.handlers.Mailbox " + mail_dir) { UseShellExecute = false });
			// Tries up to 100 times, 100 ms apart, so the receiver gets about 10 seconds to start
			// listening.
			for (int i = 0; i < 100; i++)
			{
				// A successful connection proves the port is open and ends the constructor; a
				// refused one waits and retries.
				try { new TcpClient("127.0.0.1", 2526).Close(); return; }
				catch (SocketException) { Thread.Sleep(100); }
			}
			throw new Exception("aiosmtpd did not start on 127.0.0.1:2526");
		}

		public string[] Received()
		{
			string new_dir = Path.Combine(mail_dir, "new");
			// Returns an empty array until the first delivery has created new/, so counts taken
			// before any mail still work.
			return Directory.Exists(new_dir) ? Directory.GetFiles(new_dir).Select(File.ReadAllText).ToArray() : new string[0];
		}

		public void Dispose()
		{
			// The process must have ended before its folder is deleted below.
			receiver.Kill();
			receiver.WaitForExit();
			if (Directory.Exists(mail_dir)) Directory.Delete(mail_dir, true);
		}
	}

	public class MsgModuleTests : IClassFixture<SmtpReceiver>
	{
		private readonly SmtpReceiver smtp;
		public MsgModuleTests(SmtpReceiver smtp) { this.smtp = smtp; }

		[Fact]
		public void Send_fills_the_template_and_mails_it()
		{
			MsgModule.Send("ann@example.com", "order", "Name", "Ann");

			// Single throws on zero or several matches, which is why every test uses a distinct
			// recipient address.
			string mail = smtp.Received().Single(m => m.Contains("ann@example.com"));
			// The receiver writes the envelope recipients into this header, so recipients the
			// template adds beyond the caller's address show up here.
			string rcpt = mail.Split('\n').Single(l => l.StartsWith("X-RcptTo:"));
			foreach (string to in new[] {"ann@example.com", "sales@example.com", "cc@example.com", "audit@example.com"})
				Assert.Contains(to, rcpt);
			Assert.Contains("Subject: Order from Ann at Test Shop", mail);
			Assert.Contains("Dear Ann, your order of " + DateTime.Now.ToString("yyyy-MM-dd") + " is attached.", mail);
			Assert.Contains("Priority: urgent", mail);
			Assert.Contains("filename=order.txt", mail);
			Assert.Contains(Convert.ToBase64String(File.ReadAllBytes("order.txt")), mail);
			// a plain text message has no HTML view
			Assert.DoesNotContain("text/html", mail);
		}

		[Fact]
		public void Send_fills_the_callers_tokens_from_a_template_that_names_no_schema()
		{
			// Written to the current directory, which the fixture set to the test binaries'
			// folder, where Send looks for templates.
			File.WriteAllText("NoSchemaXML.xml", File.ReadAllText("TestXML.xml").Replace("xsi:noNamespaceSchemaLocation=\"MsgXML.xsd\"", ""));
			SetAppSetting("msg_template_file", "NoSchemaXML.xml");
			try { MsgModule.Send("eve@example.com", "order", "Name", "Eve"); }
			finally { SetAppSetting("msg_template_file", "TestXML.xml"); }
			Assert.Contains("Subject: Order from Eve at Test Shop", smtp.Received().Single(m => m.Contains("eve@example.com")));
		}

		[Fact]
		public void Send_keeps_each_callers_tokens_when_they_send_at_once()
		{
			// a web site serves its requests on many threads at once
			string[] names = {"Gil", "Hal", "Ivy", "Jon", "Kim", "Lou"};
			// The barrier holds all six tasks until every one has arrived, so their Send calls
			// overlap.
			var barrier = new Barrier(names.Length);
			// LongRunning gives each task its own thread, so the barrier cannot stall waiting for
			// pool threads that never start.
			Task.WaitAll(names.Select(n => Task.Factory.StartNew(() => { barrier.SignalAndWait(); MsgModule.Send(n + "@example.com", "order", "Name", n); },
				TaskCreationOptions.LongRunning)).ToArray());
			foreach (string n in names)
				Assert.Contains("Subject: Order from " + n + " at", smtp.Received().Single(m => m.Contains(n + "@example.com")));
		}

		[Theory]
		[InlineData("dan@example.com", "http://shop.example.com:8080/orders/submit.aspx")]
		[InlineData("fay@example.com", "http://shop.example.com:8080/")]
		public void Send_fills_the_site_tokens_during_a_web_request(string send_to, string url)
		{
			// a request as ASP.NET serves it; Mono's System.Web then wants the application's virtual path, nothing more
			// (the configuration stays App.config)
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			HttpContext.Current = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(TextWriter.Null));
			try { MsgModule.Send(send_to, "visit"); }
			finally
			{
				// Cleared so later tests run outside a web request.
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			string mail = smtp.Received().Single(m => m.Contains(send_to));
			// Both URLs give the same subject and body: the site tokens take the host, or the
			// scheme, host and port, and never the path.
			Assert.Contains("Subject: Visit shop.example.com", mail);
			Assert.Contains("Shop at http://shop.example.com:8080 today.", mail);
		}

		[Theory]
		[InlineData("nosuch", "Message with id='nosuch' does not exist. This message was not sent")]
		[InlineData("empty", "Message with id='empty' has no content (body). This message was not sent")]
		[InlineData("lost_attachment", "Message with id='lost_attachment' unable to attach file 'missing.txt'. This message was not sent")]
		public void Send_refuses_a_message_it_cannot_build(string msg_id, string error)
		{
			int before = smtp.Received().Length;
			var e = Assert.Throws<ObneRexException>(() => MsgModule.Send("bob@example.com", msg_id));
			Assert.Equal(error, e.Message);
			// An unchanged count shows that a failed build sends nothing.
			Assert.Equal(before, smtp.Received().Length);
		}

		[Fact]
		public void Send_sends_nothing_unless_send_emails_is_ON()
		{
			int before = smtp.Received().Length;
			SetAppSetting("send_emails", "OFF");
			try { MsgModule.Send("cid@example.com", "order", "Name", "Cid"); }
			finally { SetAppSetting("send_emails", "ON"); }
			Assert.Equal(before, smtp.Received().Length);
		}

		// on a web site ConfigurationManager is served by System.Web's configuration system, which HttpRuntime starts;
		// its AppSettings can be changed in memory (Mono's RefreshSection does nothing, so a saved file is not read again)
		private static void SetAppSetting(string key, string value)
		{
			// A static constructor runs at most once, so calling this before every change costs
			// nothing after the first time.
			RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
			ConfigurationManager.AppSettings.Set(key, value);
		}
	}
}
