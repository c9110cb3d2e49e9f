/*
 * Unit tests for ValnoZa's general, encryption and communication helpers. Each test builds one
 * object, drives it through its public methods and checks only what can be seen: return values,
 * bytes on disk, or the order and thread of the calls made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ValnoZa.Communication;
using ValnoZa.Encryption;
using ValnoZa.General;
using Xunit;

// The service, its pipe and the tray form share fixed names, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibraryTests
{
    /// <summary>
    /// Public, with public fields, so XmlSerializer can read and write it.
    /// </summary>
    public class Settings
    {
        public string Name;
        public int Count;
    }

    /// <summary>
    /// Reports a size apart from its three data bytes, so WriteFile's size check can be made to
    /// pass or fail.
    /// </summary>
    private class TestFile : BinaryFile
    {
        private int m_size;
        public TestFile(int size) { m_size = size; }
        protected override int GetFileSize() { return m_size; }
        protected override byte[] GetFileData() { return new byte[] { 1, 2, 3 }; }
    }

    [Fact]
    public void MessageDispatcherRunsDeferredCallsInOrderOnItsOwnThread()
    {
        var dispatcher = new MessageDispatcher("Test");
        dispatcher.Start();
        var calls = new List<string>();
        var done = new ManualResetEventSlim();
        // Records both arguments and the name of the thread it runs on, which the assert expects
        // to be the name given to the dispatcher.
        dispatcher.QueueDeferredFunctionCall((a, b) => calls.Add(a + "," + b + "," + Thread.CurrentThread.Name), "first", 1);
        dispatcher.QueueDeferredFunctionCall((a, b) => calls.Add((string)a), "second");
        // Calls run in queue order, so once this one sets done, the two before it have run.
        dispatcher.QueueDeferredFunctionCall((a, b) => done.Set());
        Assert.True(done.Wait(5000));
        dispatcher.Stop();
        Assert.Equal(new[] { "first,1,Test", "second" }, calls);
    }

    [Fact]
    public void NamedPipeServerClosesWhileListeningAndAClientThenCannotConnect()
    {
        var server = new NamedPipeServer("ValnoZaTestPipe");
        server.Listen();
        server.Close();
        // With the server closed, nothing accepts the client, so Connect is expected to throw.
        Assert.ThrowsAny<Exception>(() => new NamedPipeClient("ValnoZaTestPipe").Connect(100));
    }

    [Fact]
    public void AesDecryptGivesTheTextBackOnlyWithTheSamePassword()
    {
        byte[] text = Encoding.UTF8.GetBytes("secret text");
        byte[] cipher = AES.Encrypt(text, Encoding.UTF8.GetBytes("password"));
        Assert.Equal(text, AES.Decrypt(cipher, Encoding.UTF8.GetBytes("password")));
        // A wrong password is expected to give other bytes, not an exception.
        Assert.NotEqual(text, AES.Decrypt(cipher, Encoding.UTF8.GetBytes("other")));
    }

    [Fact]
    public void SerializationRoundTripsBinaryAndXmlFiles()
    {
        string path = Path.GetTempFileName();
        Serialization.WriteToBinaryFile(path, new Settings { Name = "binary", Count = 2 });
        Settings fromBinary = Serialization.ReadFromBinaryFile<Settings>(path);
        Serialization.WriteToXmlFile(path, new Settings { Name = "xml", Count = 3 });
        Settings fromXml = Serialization.ReadFromXmlFile<Settings>(path);
        File.Delete(path);
        // Joining name and count checks both fields in one assert.
        Assert.Equal("binary2", fromBinary.Name + fromBinary.Count);
        Assert.Equal("xml3", fromXml.Name + fromXml.Count);
        // The file is gone by now, and reading a missing XML file is expected to give null.
        Assert.Null(Serialization.ReadFromXmlFile<Settings>(path));
    }

    [Fact]
    public void BinaryFileWriteFileChecksTheSizeWritten()
    {
        string path = Path.GetTempFileName();
        Assert.True(new TestFile(3).WriteFile(path));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        Assert.False(new TestFile(4).WriteFile(path));
        File.Delete(path);
    }

    [Fact]
    public void ImageMapGivesTheFirstRegionHoldingThePoint()
    {
        var map = new ImageMap();
        map.AddImage(1, 0, 0, 10, 10);
        map.AddImage(2, 5, 5, 20, 20);
        // (10,10) lies in both regions and the first one added wins. The -1 for x 21 shows that
        // the last two arguments act as a far corner, not a size, since as a size region 2 would
        // reach 25.
        Assert.Equal(1, map.GetImageId(10, 10));
        Assert.Equal(2, map.GetImageId(15, 6));
        Assert.Equal(-1, map.GetImageId(21, 5));
    }

    [Fact]
    public void PluraliseNumStringAddsAnSExceptForOne()
    {
        Assert.Equal("1 file", Utility.PluraliseNumString("1 file{0}", 1));
        // {0} becomes empty for one and "s" otherwise, so zero counts as plural.
        Assert.Equal("0 files", Utility.PluraliseNumString("0 file{0}", 0));
    }

    [Fact]
    public void DataFifoAppendsRemovesAndRefusesMoreThanItsFreeSpace()
    {
        var fifo = new DataFifo(4);
        fifo.AppendData(new byte[] { 1, 2, 3 });
        fifo.RemoveData(1);
        Assert.Equal(new byte[] { 2, 3 }, fifo.GetData());
        // With capacity 4, appending three bytes and removing one leaves two bytes and two free
        // places, so three more are refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => fifo.AppendData(new byte[] { 4, 5, 6 }));
    }
}
