/*
 * Updating runs in two stages. Started with no arguments from the install folder, the program
 * copies its own executable into a temp subfolder, starts that copy with the update flag and its
 * own path, and closes. The copy then lists the archives for the chosen edition: picking a combo
 * entry fetches the remote listing into the list view, and the button downloads, extracts,
 * write-tests and copies the selected archive over the install folder. dicToShortName links combo
 * text to URL segments, dirExecute is the temp folder, dirUpdate the install folder, and
 * countError gathers copy failures across recursive calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EExUpdater
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Passed as args[1] to the temp copy, with args[2] carrying the original executable path.
		/// </summary>
		private const string UPDATE_COMMAND = "--update";
		private string pathSelf;
		private string dirExecute;
		private string dirUpdate;
		/// <summary>
		/// Filled by AddItemToComboBox so the selected display text can be turned into the folder
		/// segment appended to urlFiles.
		/// </summary>
		Dictionary<string, string> dicToShortName = new Dictionary<string, string>();

		private int countError;
		/// <summary>
		/// Read once per process; segments are appended directly, so the base must end with a
		/// slash.
		/// </summary>
		private static readonly string urlFiles = Environment.GetEnvironmentVariable("EEX_UPDATER_URL") ?? "https://downloads.example/files/";

		public Form1()
		{
			InitializeComponent();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			var args = Environment.GetCommandLineArgs();
			pathSelf = args[0];
			dirExecute = System.IO.Path.GetDirectoryName(pathSelf);

			// 更新用プロセスを作って再実行する
			if (args.Length == 1)
			{
				var selfName = System.IO.Path.GetFileName(pathSelf);
				var dirTemp = System.IO.Path.GetTempPath();
				// For example, an install at D:\Game\ElonaExtender\EExUpdater.exe gives
				// %TEMP%\EExUpdater\EExUpdater.exe.
				var temp_self = System.IO.Path.Combine(dirTemp, "EExUpdater", selfName);

				if (!dirExecute.EndsWith("ElonaExtender"))
				{
					System.Windows.Forms.MessageBox.Show("ElonaExtenderフォルダ内で実行して下さい。", "EEx Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Close();
					return;
				}

				// The temp copy started with no arguments launches nothing, and the else branch
				// below closes it.
				if (pathSelf != temp_self)
				{
					try
					{
						// Errors are ignored here; a missing folder surfaces as an exception from
						// File.Copy.
						System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dirTemp, "EExUpdater"));
					}
					catch
					{ }
					// Running from the copy leaves the installed executable unlocked, so Copy can
					// overwrite it.
					System.IO.File.Copy(pathSelf, temp_self, true);

					var param = $"{UPDATE_COMMAND} \"{pathSelf}\"";
					System.Diagnostics.Process.Start(temp_self, param);
				}
			}

			// The UI is shown only for the flag plus one path; every other argument shape closes
			// the form.
			if (args.Length == 3 && args[1] == UPDATE_COMMAND)
			{
				if (!dirExecute.EndsWith("EExUpdater"))
				{
					System.Windows.Forms.MessageBox.Show("不明なエラーです。", "EEx Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Close();
					return;
				}

				// 作業フォルダを変更する
				System.Environment.CurrentDirectory = dirExecute;
				// The install folder, taken from the path the first instance passed.
				dirUpdate = System.IO.Path.GetDirectoryName(args[2]);

				this.Font = SystemFonts.MenuFont;
				AddItemToComboBox("Elona Extender (現行 バージョン 2021)", "eex");
				AddItemToComboBox("Elona Extender (現行 旧バージョン 2020)", "eex2020");
				AddItemToComboBox("Elona Extender (2017)", "eex2017");
				// Setting the index raises SelectedIndexChanged, which loads the list for the
				// first edition.
				comboBox1.SelectedIndex = 0;
			}
			else
				Close();
		}
		private void AddItemToComboBox(string item, string shortname)
		{
			this.comboBox1.Items.Add(item);
			dicToShortName[item] = shortname;
		}

		private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			comboBox1_SelectedIndexChanged();
		}

		private async Task<int> GetUpdateFileList(string appshortname)
		{
			listView1.Items.Clear();

			HttpClient hc = new HttpClient();
			var response = await hc.GetAsync(urlFiles + appshortname + "/");
			var listStr = await response.Content.ReadAsStringAsync();

			// Duplicate matches are dropped. Sorting is descending by text, so EEx_1_9.zip lands
			// above EEx_1_10.zip.
			var result = Regex.Matches(listStr, @"EEx_\d+_\d+.zip", RegexOptions.IgnoreCase);
			var fileslist = new List<string>();
			foreach (Match m in result)
			{
				if (m.Success && !fileslist.Contains(m.Value))
				{
					fileslist.Add(m.Value);
					listView1.Items.Add(m.Value);
				}
			}
			if (listView1.Items.Count >= 1)
			{
				this.listView1.Select();
				// Selecting raises listView1_SelectedIndexChanged, which enables the button.
				this.listView1.Items[0].Selected = true;
			}

			return 0;
		}

		private async void comboBox1_SelectedIndexChanged()
		{
			var shortname = dicToShortName[comboBox1.SelectedItem.ToString()];
			await GetUpdateFileList(shortname);
		}

		private void listView1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Exactly one selection is required, which DoUpdate relies on when it reads
			// SelectedItems[0].
			button1.Enabled = listView1.SelectedItems.Count == 1;
		}

		private async Task<int> DoUpdate(string appshortname)
		{
			// The archive is saved under its own name, relative to the temp working directory.
			var file = listView1.SelectedItems[0].Text;

			// ダウンロード
			HttpClient hc = new HttpClient();
			var response = await hc.GetAsync(urlFiles + appshortname + "/" + file);
			var filedata = await response.Content.ReadAsByteArrayAsync();

			// 保存
			using (System.IO.FileStream fs = new System.IO.FileStream(file, System.IO.FileMode.Create, System.IO.FileAccess.Write))
			{
				fs.Write(filedata, 0, filedata.Length);
			}

			// EEx Files を展開する
			try
			{
				// Removes the previous run's extract folder so ExtractToDirectory does not collide
				// with existing files.
				System.IO.Directory.Delete(@"extract", true);
			}
			catch
			{ }
			ZipFile.ExtractToDirectory(file, @"extract");

			// ダウンロードしたファイルを削除
			try
			{
				System.IO.File.Delete(file);
			}
			catch
			{ }

			// フォルダのタイムスタンプが古かったら、日付の新しいファイルで上書きしていく
			var dir_src = System.IO.Path.Combine(dirExecute, "extract", System.IO.Path.GetFileNameWithoutExtension(file), "ElonaExtender");
			// Expects extract\<archive name>\ElonaExtender. Nothing is overwritten if any
			// destination cannot be opened for writing.
			if (!CopyTest(dir_src, dirUpdate))
			{
				Close();
				return -1;
			}
			countError = Copy(dir_src, dirUpdate);

			if (countError == 0)
			{
				System.Windows.Forms.MessageBox.Show("アップデートが完了しました。", "EEx Updater", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("アップデートに失敗しました。Elona Extender の再インストールが必要です。", "EEx Updater", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}

			Close();
			return countError;
		}

		/// <summary>
		/// OpenOrCreate creates missing files empty and CreateDirectory creates missing folders.
		/// The first failure shows a warning and stops the recursion.
		/// </summary>
		private bool CopyTest(string src, string dest)
		{
			var files = System.IO.Directory.GetFiles(src);
			var directories = System.IO.Directory.GetDirectories(src);

			foreach (var f in files)
			{
				var writeFile = System.IO.Path.Combine(dest, System.IO.Path.GetFileName(f));
				try
				{
					using (var x = System.IO.File.Open(writeFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
					{ }
				}
				catch
				{
					System.Windows.Forms.MessageBox.Show("ファイル [" + writeFile + "] に書き込むことができないため、アップデートを中止しました。", "EEx Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
			}

			foreach (var dir in directories)
			{
				var dirname = System.IO.Path.GetFileName(dir);
				var writeDir = System.IO.Path.Combine(dest, dirname);
				System.IO.Directory.CreateDirectory(writeDir);

				if (!CopyTest(dir, writeDir))
					return false;
			}
			return true;
		}

		private int Copy(string src, string dest)
		{
			//フォルダ内のすべてのファイルをコピー
            var files = System.IO.Directory.GetFiles(src);
			var directories = System.IO.Directory.GetDirectories(src);

			foreach (var f in files)
			{
				var writeFile = System.IO.Path.Combine(dest, System.IO.Path.GetFileName(f));

				//コピー先のファイルの更新日時を調べる
				var zipUpdated = System.IO.File.GetLastWriteTime(f);
				var dllUpdated = System.IO.File.GetLastWriteTime(writeFile);
				// CopyTest has already created every destination file, so this lookup finds an
				// existing file. A zero length marks a file just created there, which is always
				// copied.
				var writeFileInfo = new System.IO.FileInfo(writeFile);

				//2ファイルのみ、条件つきで更新
				if ((System.IO.Path.GetFileName(f) == "bass.dll" || System.IO.Path.GetFileName(f) == "EExUpdater.exe") && writeFileInfo.Length > 0 && zipUpdated.Ticks < dllUpdated.Ticks)
				{ }
				else
				{
					//同じファイルが存在していたら、常に上書きする
					try
					{
						System.IO.File.Copy(f, writeFile, true);
					}
					catch (System.IO.IOException ex)
					{
						System.Windows.Forms.MessageBox.Show("ファイル [" + writeFile + "] に書き込むことができません。", "EEx Updater" + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
						// Only IOException is counted. Other exceptions propagate out of DoUpdate.
						countError++;
					}
				}
			}

			foreach (var d in directories)
			{
				var dirname = System.IO.Path.GetFileName(d);
				var writeDir = System.IO.Path.Combine(dest, dirname);
				//コピー先のディレクトリがなければ作成する
				System.IO.Directory.CreateDirectory(writeDir);
				// The return value is not needed because nested failures accumulate in countError.
				Copy(d, writeDir);
			}
			return countError;
		}

		private async void button1_Click(object sender, EventArgs e)
		{
			var shortname = dicToShortName[comboBox1.SelectedItem.ToString()];
			// DoUpdate closes the form itself once the update finishes or is aborted.
			await DoUpdate(shortname);
		}

		private void Form1_FormClosed(object sender, FormClosedEventArgs e)
		{
		}
	}
}
