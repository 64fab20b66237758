/*
 * Tests Form1 against a stub download server that serves zip files from a temporary folder.
 * DownloadServer is a class fixture, so one server and one Root are shared by every test here, and
 * each test puts its zips under its own edition folder. AddZip builds those zips, and ShowList
 * picks the edition so that the form loads its list. Member reaches Form1's private fields and
 * methods by reflection. Run pumps messages until a condition holds, and Update chains these steps
 * to press the update button and read the error count.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EExUpdater.Tests
{
	// stubs/download-server を空きポートで起動し、EEX_UPDATER_URL をそこへ向ける
	public class DownloadServer : IDisposable
	{
		/// <summary>
		/// Root is &lt;temp&gt;/&lt;guid&gt;/files. The server is given Root's parent folder, and
		/// the URL points at /files/, which matches Root's folder name.
		/// </summary>
		public readonly string Root = Form1Tests.NewFolder("files");
		private readonly Process server;

		public DownloadServer()
		{
			// Binding to port 0 makes the OS pick a free port; it is read, then released so that
			// the stub can listen on it.
			var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test output folder until it finds one that contains stubs.
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(dir, "stubs")))
				dir = System.IO.Path.GetDirectoryName(dir);
			server = Process.Start(new ProcessStartInfo(System.IO.Path.Combine(dir, "stubs", "download-server"), $"\"{System.IO.Path.GetDirectoryName(Root)}\" {port}") { UseShellExecute = false });
			Environment.SetEnvironmentVariable("EEX_UPDATER_URL", $"http://127.0.0.1:{port}/files/");
			// Retries the connection every 100 ms. When i reaches 100 the filter is false, so the
			// SocketException escapes and the fixture fails after about 10 s.
			for (var i = 0; ; i++)
			{
				try { new TcpClient("127.0.0.1", port).Close(); break; }
				catch (SocketException) when (i < 100) { Thread.Sleep(100); }
			}
		}

		public void Dispose()
		{
			server.Kill();
		}
	}

	public class Form1Tests : IClassFixture<DownloadServer>
	{
		private readonly DownloadServer server;

		public Form1Tests(DownloadServer server)
		{
			this.server = server;
		}

		public static string NewFolder(string name)
		{
			// The GUID parent lets the same name be used many times while keeping name as the last
			// segment, e.g. <temp>/<guid>/ElonaExtender.
			var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString(), name);
			System.IO.Directory.CreateDirectory(dir);
			return dir;
		}

		private static void Put(string dir, string file, string text, DateTime updated)
		{
			var path = System.IO.Path.Combine(dir, file);
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			System.IO.File.WriteAllText(path, text);
			// Set after writing, because the write itself stamps the current time; the Copy test
			// depends on these times.
			System.IO.File.SetLastWriteTime(path, updated);
		}

		// <edition>/<name>.zip に <name>/ElonaExtender/<file> を "new" の内容で入れる
		private void AddZip(string edition, string name, params string[] files)
		{
			var dir = NewFolder(name);
			foreach (var f in files)
				Put(System.IO.Path.Combine(dir, "ElonaExtender"), f, "new", DateTime.Now);
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(server.Root, edition));
			// includeBaseDirectory is true, so AddZip("eex", "EEx_1", "a.txt") gives
			// Root/eex/EEx_1.zip with the entry EEx_1/ElonaExtender/a.txt.
			ZipFile.CreateFromDirectory(dir, System.IO.Path.Combine(server.Root, edition, name + ".zip"), CompressionLevel.Fastest, true);
		}

		private static object Member(Form1 form, string name, params object[] args)
		{
			// A field is looked up first. With exactly one argument it is set, and its value is
			// returned in every case. Only when no such field exists is a method of that name
			// invoked with the arguments.
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
			var field = typeof(Form1).GetField(name, flags);
			if (field == null)
				return typeof(Form1).GetMethod(name, flags).Invoke(form, args);
			if (args.Length == 1)
				field.SetValue(form, args[0]);
			return field.GetValue(form);
		}

		// テストホストの引数では Form1_Load がフォームを閉じるため、外してから表示する。
		// Form1_Load の代わりに edition をコンボボックスに入れて選び、一覧ができるまで待つ
		private static Form1 ShowList(string edition)
		{
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			var form = new Form1();
			// A delegate with the same target and method equals the one that was subscribed, so -=
			// removes the handler.
			form.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, "Form1_Load");
			form.Show();
			Member(form, "AddItemToComboBox", edition, edition);
			var button = (Button)Member(form, "button1");
			// The selection is made inside Run so messages are pumped; an enabled button1 is taken
			// as the sign that the list has loaded.
			Run(form, () => ((ComboBox)Member(form, "comboBox1")).SelectedIndex = 0, () => button.Enabled);
			return form;
		}

		// メッセージを処理しながら done まで待ち、出てきたメッセージボックスは閉じる。
		// 一覧の選択とメッセージボックスはフォームのスレッドで行われなければならない
		private static void Run(Form1 form, Action start, Func<bool> done)
		{
			// Set if the list selection event or any message box runs off the form's thread.
			var otherThread = false;
			((ListView)Member(form, "listView1")).SelectedIndexChanged += (s, e) => otherThread |= form.InvokeRequired;
			// A Windows Forms timer ticks only while messages are pumped, so every 200 ms of
			// DoEvents it closes each open form other than this one.
			using (var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true })
			{
				timer.Tick += (s, e) =>
				{
					foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
					{
						otherThread |= box.InvokeRequired;
						box.Invoke(new Action(box.Close));
					}
				};
				start();
				for (var wait = Stopwatch.StartNew(); !done(); Thread.Sleep(10))
				{
					// Fails the test if done has not become true within 30 seconds.
					Assert.True(wait.Elapsed.TotalSeconds < 30);
					Application.DoEvents();
				}
			}
			Assert.False(otherThread);
		}

		// アップデート先 dest を用意したフォームで、edition の一覧から name を選んで Update を押し、エラー数を返す
		private static int Update(string edition, string name, string dest)
		{
			using (var form = ShowList(edition))
			{
				var list = (ListView)Member(form, "listView1");
				list.Items.Cast<ListViewItem>().First(x => x.Text == name + ".zip").Selected = true;
				var dirExecute = NewFolder("EExUpdater");
				Member(form, "dirExecute", dirExecute);
				Member(form, "dirUpdate", dest);
				Environment.CurrentDirectory = dirExecute;
				// The form is expected to close itself once the update finishes, so disposal marks
				// the end.
				Run(form, ((Button)Member(form, "button1")).PerformClick, () => form.IsDisposed);
				// countError is still readable by reflection after the form is disposed.
				return (int)Member(form, "countError");
			}
		}

		[Fact]
		public void StartCopiesItselfToTempAndRelaunchesTheCopyInUpdateMode()
		{
			var exe = System.IO.Path.Combine(NewFolder("ElonaExtender"), "EExUpdater.exe");
			var tmp = NewFolder("tmp");
			System.IO.File.Copy(typeof(Form1).Assembly.Location, exe);
			var start = new ProcessStartInfo(exe) { UseShellExecute = false };
			// On Unix, .NET's temp path follows TMPDIR, so the copy is expected under tmp.
			start.EnvironmentVariables["TMPDIR"] = tmp;
			Assert.True(Process.Start(start).WaitForExit(30000));

			var copy = System.IO.Path.Combine(tmp, "EExUpdater", "EExUpdater.exe");
			Assert.True(System.IO.File.Exists(copy));
			Process relaunched = null;
			var cmdline = "";
			for (var i = 0; relaunched == null && i < 100; i++, Thread.Sleep(100))
				foreach (var p in Process.GetProcesses())
				{
					// Processes that exit or whose cmdline cannot be read are skipped; this scan
					// relies on Linux /proc.
					try { cmdline = System.IO.File.ReadAllText($"/proc/{p.Id}/cmdline"); }
					catch (Exception) { continue; }
					if (cmdline.Contains(copy)) { relaunched = p; break; }
				}
			Assert.NotNull(relaunched);
			relaunched.Kill();
			// cmdline separates arguments with NUL, so this checks that the copy was started with
			// --update followed by the original exe path.
			Assert.Contains($"{copy}\0--update\0{exe}\0", cmdline);
		}

		[Fact]
		public void ListShowsEachZipOnceAndSelectionEnablesUpdate()
		{
			AddZip("eex", "EEx_20240101_1", "a.txt");
			AddZip("eex", "EEx_20240201_2", "a.txt");
			using (var form = ShowList("eex"))
			{
				var list = (ListView)Member(form, "listView1");
				// Newer names come first: 20240201 is listed before 20240101.
				Assert.Equal(new[] { "EEx_20240201_2.zip", "EEx_20240101_1.zip" }, list.Items.Cast<ListViewItem>().Select(x => x.Text));
				Assert.Single(list.SelectedItems);
				Assert.True(((Button)Member(form, "button1")).Enabled);
			}
		}

		[Fact]
		public void UpdateCopiesThePickedZipIntoElonaExtender()
		{
			AddZip("eex2020", "EEx_20240301_1", "readme.txt", "sub/x.txt");
			AddZip("eex2020", "EEx_20240401_2", "other.txt");
			var dest = NewFolder("ElonaExtender");
			Put(dest, "readme.txt", "old", DateTime.Now);

			Assert.Equal(0, Update("eex2020", "EEx_20240301_1", dest));
			Assert.Equal("new", System.IO.File.ReadAllText(System.IO.Path.Combine(dest, "readme.txt")));
			Assert.Equal("new", System.IO.File.ReadAllText(System.IO.Path.Combine(dest, "sub", "x.txt")));
			// Files from the other zip in the same edition must not appear.
			Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dest, "other.txt")));
		}

		[Fact]
		public void UpdateStopsBeforeCopyingWhenADestinationFileCannotBeWritten()
		{
			AddZip("eex2017", "EEx_20240501_1", "a.txt", "b.txt");
			var dest = NewFolder("ElonaExtender");
			Put(dest, "a.txt", "old", DateTime.Now);
			// A folder named b.txt makes that file impossible to write. a.txt keeping "old" shows
			// that nothing was copied, even though a.txt comes first.
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dest, "b.txt"));

			Update("eex2017", "EEx_20240501_1", dest);
			Assert.Equal("old", System.IO.File.ReadAllText(System.IO.Path.Combine(dest, "a.txt")));
		}

		[Fact]
		public void CopyKeepsOnlyBassDllAndUpdaterWhereTheNonEmptyCopyIsNewer()
		{
			var src = NewFolder("src");
			var dest = NewFolder("dest");
			// Example: a/bass.dll gets the zip time minus one day plus one day, which is now. The
			// non-empty existing file is newer, so it stays "old". b/bass.dll is just as new but
			// empty, so it is replaced.
			var zipUpdated = DateTime.Now.AddDays(-1);
			// ファイル, 既存の内容, 既存の更新日時のずれ(日), コピー後の内容
			var cases = new[] {
				("a/bass.dll", "old", 1, "old"),
				("a/EExUpdater.exe", "old", -1, "new"),
				("a/other.txt", "old", 1, "new"),
				("b/EExUpdater.exe", "old", 1, "old"),
				("b/bass.dll", "", 1, "new"),
			};
			foreach (var (file, text, days, _) in cases)
			{
				Put(src, file, "new", zipUpdated);
				Put(dest, file, text, zipUpdated.AddDays(days));
			}

			// Copy is called directly on a form that is never shown.
			using (var form = new Form1())
				Assert.Equal(0, Member(form, "Copy", src, dest));
			foreach (var (file, _, _, expected) in cases)
				Assert.Equal(expected, System.IO.File.ReadAllText(System.IO.Path.Combine(dest, file)));
		}
	}
}
