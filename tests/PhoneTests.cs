/*
 * Runs GatherLinkClient end to end against a StandInPhone served on loopback. PhoneFixture is
 * created once for the test class: it fills a new folder with hello.txt and a seeded 8 MB
 * large.bin, picks a free port and starts the phone there. xUnit builds a new PhoneTests instance
 * for each test, so each test gets its own local folder and client id, and Dispose removes both.
 * Most tests pair through Paired() with the fixture's code before they list, download or upload.
 * The rest check failures: a wrong code, an unknown key, a missing session and an upload that is
 * too large.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GatherLinkStubs;
using GatherLinkWindows;
using Xunit;

namespace GatherLinkWindows.Tests
{
    /// <summary>
    /// One stand-in phone for the whole class, sharing a fresh folder with a small and an 8 MB
    /// file.
    /// </summary>
    public sealed class PhoneFixture : IDisposable
    {
        public const string Code = "246810", Name = "测试手机 A";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gatherlink-phone-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        /// <summary>
        /// 8 &lt;&lt; 20 is 8 × 1,048,576 = 8,388,608 bytes.
        /// </summary>
        public readonly byte[] Large = new byte[8 << 20];
        private readonly StandInPhone phone;

        public PhoneFixture()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "hello.txt"), "你好，电脑");
            // A fixed seed gives the same contents on every run, and the array stays in memory so
            // downloaded bytes can be compared against it.
            new Random(7).NextBytes(Large);
            File.WriteAllBytes(Path.Combine(Folder, "large.bin"), Large);
            // Port 0 makes the system choose a free port; the listener is stopped so that
            // StandInPhone can bind the same port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            phone = new StandInPhone(Folder, Code, Port, Name);
            phone.Start();
        }

        public string Address { get { return "http://127.0.0.1:" + Port; } }

        public void Dispose()
        {
            phone.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public sealed class PhoneTests : IClassFixture<PhoneFixture>, IDisposable
    {
        private readonly PhoneFixture phone;
        private readonly string local = Path.Combine(Path.GetTempPath(), "gatherlink-local-" + Guid.NewGuid().ToString("N"));
        private readonly string clientId = Guid.NewGuid().ToString();

        public PhoneTests(PhoneFixture phone)
        {
            this.phone = phone;
            Directory.CreateDirectory(local);
        }

        public void Dispose()
        {
            // Runs after every test, including those that never created a key under this id.
            TrustedDeviceKeys.Delete(clientId);
            Directory.Delete(local, true);
        }

        private GatherLinkClient Paired()
        {
            GatherLinkClient client = new GatherLinkClient(phone.Address);
            client.Pair(PhoneFixture.Code);
            return client;
        }

        [Fact]
        public void SearchFindsThePhoneWithItsNameAndAddress()
        {
            // The test stops unless these are the only interfaces that are up, because
            // DeviceDiscovery.Find broadcasts on the machine's interfaces.
            string[] own = { "lo", "gl0", "gl1" };
            string[] foreign = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && !own.Contains(nic.Name))
                .Select(nic => nic.Name).ToArray();
            Assert.True(foreign.Length == 0, "DeviceDiscovery.Find would broadcast on " + string.Join(", ", foreign) + "; run the tests with tests/run");

            RememberedDevice found = Assert.Single(DeviceDiscovery.Find(1500), device => device.Name == PhoneFixture.Name);
            // The expected address is a fixed address on the test network, not the loopback
            // Address the fixture exposes; only the port is shared.
            Assert.Equal("http://10.38.57.1:" + phone.Port, found.Address);
            Assert.True(Guid.TryParse(found.Id, out _));
        }

        [Fact]
        public void PairThenListFiles()
        {
            LinkFile hello = Paired().GetFiles("/api/files").Single(file => file.Name == "hello.txt");
            Assert.Equal(new FileInfo(Path.Combine(phone.Folder, "hello.txt")).Length, hello.Size);
            Assert.Equal("text/plain", hello.Mime);
        }

        [Fact]
        public void RememberedPairingReconnectsByKeyOnANewClient()
        {
            // The third argument asks for the pairing to be remembered, which the next line checks
            // by looking for a stored key under clientId.
            new GatherLinkClient(phone.Address).Pair(PhoneFixture.Code, clientId, true);
            Assert.True(TrustedDeviceKeys.Exists(clientId));

            GatherLinkClient later = new GatherLinkClient(phone.Address);
            // The new client never receives the code, so it can only reach the file list through
            // the stored key.
            Assert.True(later.TryTrustedReconnect(clientId));
            Assert.Contains(later.GetFiles("/api/files"), file => file.Name == "large.bin");
        }

        [Fact]
        public void DownloadSavesTheSameBytes()
        {
            string target = Path.Combine(local, "large.bin");
            long reported = 0;
            // The callback keeps only the last value it receives, so the final report must equal
            // the full length.
            Paired().Download("/api/files/large.bin", target, phone.Large.Length, (done, total) => reported = done);
            Assert.Equal(phone.Large, File.ReadAllBytes(target));
            Assert.Equal(phone.Large.Length, reported);
        }

        [Fact]
        public void DownloadOverAnExistingFileReplacesIt()
        {
            string target = Path.Combine(local, "hello.txt");
            File.WriteAllText(target, "an older and longer text that must go");
            // Passes -1 instead of a length and no progress callback.
            Paired().Download("/api/files/" + Uri.EscapeDataString("hello.txt"), target, -1, null);
            Assert.Equal(File.ReadAllText(Path.Combine(phone.Folder, "hello.txt")), File.ReadAllText(target));
            // A single file in the folder means the download left nothing beside the target.
            Assert.Single(Directory.GetFiles(local));
        }

        [Fact]
        public void UploadIsKeptAndListed()
        {
            // The name mixes a space and non-ASCII characters, and the Guid keeps it distinct
            // inside the phone folder that every test in the class shares.
            string name = "上传 " + Guid.NewGuid().ToString("N") + ".txt", source = Path.Combine(local, name);
            File.WriteAllText(source, "来自电脑");
            GatherLinkClient client = Paired();
            client.Upload(source, null);
            Assert.Contains(client.GetFiles("/api/files"), file => file.Name == name);
            Assert.Equal("来自电脑", File.ReadAllText(Path.Combine(phone.Folder, name)));
        }

        [Fact]
        public void CancelDuringADownloadLeavesNoFile()
        {
            GatherLinkClient client = Paired();
            // Cancellation is requested from inside the progress callback, so it happens after the
            // transfer has started; no partial file may remain afterwards.
            Assert.Throws<OperationCanceledException>(() =>
                client.Download("/api/files/large.bin", Path.Combine(local, "large.bin"), phone.Large.Length, (done, total) => client.CancelCurrent()));
            Assert.Empty(Directory.GetFiles(local));
            Assert.True(client.WasCanceled);
        }

        [Fact]
        public void WrongCodeGivesThePhonesMessageAndDeletesTheNewKey()
        {
            // With the remember flag set, a rejected code must raise the phone's own message with
            // status 403 and must not leave a key behind.
            LinkException error = Assert.Throws<LinkException>(() => new GatherLinkClient(phone.Address).Pair("000000", clientId, true));
            Assert.Equal(StandInPhone.WrongCodeMessage, error.Message);
            Assert.Equal(403, error.StatusCode);
            Assert.False(TrustedDeviceKeys.Exists(clientId));
        }

        [Fact]
        public void ReconnectForAClientThePhoneDoesNotKnowGivesFalse()
        {
            // The key exists only on this machine, so the phone has never seen it, and
            // reconnecting must return false rather than throw.
            TrustedDeviceKeys.GetOrCreatePublicKey(clientId);
            Assert.False(new GatherLinkClient(phone.Address).TryTrustedReconnect(clientId));
        }

        [Fact]
        public void RequestWithoutASessionAsksToPairAgain()
        {
            // No Pair call is made, so the phone answers 401 and the client turns that into its
            // own message.
            LinkException error = Assert.Throws<LinkException>(() => new GatherLinkClient(phone.Address).GetFiles("/api/files"));
            Assert.Equal(401, error.StatusCode);
            Assert.Equal("连接已失效，请重新输入配对码连接手机。", error.Message);
        }

        [Fact]
        public void FileOverTwoGigabytesIsRefusedBeforeAnyRequest()
        {
            string source = Path.Combine(local, "huge.bin");
            // 2147483649 is 2^31 + 1 bytes, one byte over the limit; SetLength sets that length
            // without writing the contents.
            using (FileStream sparse = new FileStream(source, FileMode.CreateNew)) sparse.SetLength(2147483649L);
            // Unpaired: a request that went out would come back as 401 instead.
            LinkException error = Assert.Throws<LinkException>(() => new GatherLinkClient(phone.Address).Upload(source, null));
            // A status of 0 together with a message naming the size limit shows the client refused
            // the upload without getting a reply from the phone.
            Assert.Equal(0, error.StatusCode);
            Assert.Contains("2 GB", error.Message);
        }
    }
}
