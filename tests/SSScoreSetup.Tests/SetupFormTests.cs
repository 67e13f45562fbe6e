using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSScoreSetup.Tests
{
    // Drives the real SetupForm through its own key and mouse handlers; each test gets a HOME of its
    // own, so the payload's desktop shortcut and registry entries land in a temp folder.
    public class SetupFormTests : IDisposable
    {
        const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{7B2E4C1A-9F3D-4A6B-8C5E-1D2F3A4B5C6D}_is1";
        readonly string _home = Path.Combine(Path.GetTempPath(), "ssscore-test-" + Guid.NewGuid().ToString("N"));
        readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
        SetupForm _form;

        public SetupFormTests()
        {
            Directory.CreateDirectory(_home);
            Environment.SetEnvironmentVariable("HOME", _home);
        }

        public void Dispose()
        {
            if (_form != null) _form.Dispose();
            SetupForm.DemoMode = false;
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Directory.Delete(_home, true);
        }

        T Get<T>(string field) { return (T)Field(field).GetValue(_form); }
        void Set(string field, object value) { Field(field).SetValue(_form, value); }
        static FieldInfo Field(string name) { return typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
        int State { get { return Get<int>("_state"); } }

        void Pump(Func<bool> done, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        void Call(string handler, EventArgs e)
        {
            typeof(SetupForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { _form, e });
            Pump(() => Get<double>("_transition") == 0);
        }

        void Key(Keys key) { Call("SetupForm_KeyDown", new KeyEventArgs(key)); }

        void Click(float x, float y)
        {
            float s = Get<float>("_scale");
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * s), (int)(y * s), 0);
            Call("SetupForm_MouseDown", e);
            Call("SetupForm_MouseUp", e);
        }

        void Open()
        {
            _form = new SetupForm();
            _form.Show();
            Pump(() => _form.Opacity >= 1);
        }

        void OpenOptions(string dir)
        {
            Open();
            Key(Keys.Enter);
            Set("_installDir", dir);
        }

        [Fact]
        public void OpensOnTheCoverWithTheEmbeddedVersionAndHero()
        {
            Open();
            Assert.Equal(0, State);
            Assert.Equal("0.62.1", Get<string>("_version"));
            Assert.NotNull(Get<System.Drawing.Image>("_hero"));
        }

        [Fact]
        public void PressOnAnEmptyPartOfTheWindowLeavesItOpen()
        {
            Open();
            Click(100, 20);
            Assert.True(_form.Visible);
        }

        [Fact]
        public void EnterOpensTheOptionsPageAndEscGoesBack()
        {
            Open();
            Key(Keys.Enter);
            Assert.Equal(1, State);
            Key(Keys.Escape);
            Assert.Equal(0, State);
        }

        [Fact]
        public void OptionTogglesFlip()
        {
            OpenOptions("");
            Click(380, 385);
            Click(380, 423);
            Assert.True(Get<bool>("_desktopShortcut"));
            Assert.False(Get<bool>("_associateFiles"));
        }

        [Fact]
        public void LicenseLinkWritesTheLicenceToAFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "书笙乐谱Pro 许可协议.txt");
            File.Delete(path);
            OpenOptions("");
            Click(400, 500);
            Assert.StartsWith("《书笙乐谱Pro 许可协议》", File.ReadAllText(path));
        }

        [Fact]
        public void InstallRefusesAnEmptyOrRootFolderInline()
        {
            OpenOptions("  ");
            Key(Keys.Enter);
            Assert.Equal(1, State);
            Assert.Equal("还没有选择安放位置。", Get<string>("_inlineError"));
            Set("_installDir", Path.GetPathRoot(Path.GetTempPath()));
            Click(770, 510);
            Assert.Equal(1, State);
            Assert.Equal("请不要直接装在磁盘根目录。", Get<string>("_inlineError"));
        }

        [Fact]
        public void InstallsWithBothOptionsAndReachesTheFinishPage()
        {
            string dir = Path.Combine(_home, "SSScore Pro");
            OpenOptions(dir);
            Click(380, 385);
            Click(770, 510);
            Pump(() => Get<double>("_progress") == 100);
            string log = File.ReadAllText(Get<string>("_logPath"));
            Assert.Contains("desktopicon", log);
            Assert.Contains("associate", log);
            Pump(() => State == 3);
            Assert.True(File.Exists(Path.Combine(dir, "ssscore.exe")));
            Assert.True(File.Exists(Path.Combine(_home, "Desktop", "书笙乐谱Pro.url")));
            Assert.False(Directory.Exists(Path.GetDirectoryName(Get<string>("_logPath"))));
        }

        [Fact]
        public void FailedInstallShowsTheErrorPageAndRetryReturnsToOptions()
        {
            string file = Path.Combine(_home, "file");
            File.WriteAllText(file, "");
            OpenOptions(Path.Combine(file, "SSScore Pro"));
            Key(Keys.Enter);
            Pump(() => State == 4);
            Assert.Contains("安装内核返回错误代码 1", Get<string>("_error"));
            Directory.Delete(Path.GetDirectoryName(Get<string>("_logPath")), true);
            Key(Keys.Enter);
            Assert.Equal(1, State);
        }

        [Fact]
        public void ClosingWhileInstallingIsRefused()
        {
            OpenOptions(Path.Combine(_home, "SSScore Pro"));
            Key(Keys.Enter);
            _form.Close();
            Assert.Equal(2, State);
            Assert.False(_form.IsDisposed);
            Assert.Equal("正在装订，请让这本书再写一会儿…", Get<string>("_status"));
            Pump(() => State == 3);
        }

        [Fact]
        public void DemoModeReachesTheFinishPageWithoutAPayload()
        {
            SetupForm.DemoMode = true;
            string dir = Path.Combine(_home, "SSScore Pro");
            OpenOptions(dir);
            Key(Keys.Enter);
            Pump(() => State == 3);
            Assert.False(Directory.Exists(dir));
            Assert.Null(Get<string>("_logPath"));
        }

        [Fact]
        public void AnExistingUninstallKeyIsReportedAsTheOldVersion()
        {
            Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
            try
            {
                Open();
                Assert.True(Get<bool>("_oldVersionFound"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey); }
        }
    }
}
