using System.Collections.Generic;
using ESPlus.Serialization;
using SelneVex.Demos.Ftp.Core;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The FTP contracts (008) written and read back with the serializer the 009 server uses.
    /// </summary>
    public class ContractSerializationTests
    {
        [Fact]
        public void FileNamesAndDownloadContractsSurviveTheWire()
        {
            AllFileNamesContract names = new AllFileNamesContract { AllFileNamesList = new List<string> { "a.txt", "b.doc" } };
            byte[] buff = CompactPropertySerializer.Default.Serialize<AllFileNamesContract>(names);
            Assert.Equal(new[] { "a.txt", "b.doc" }, CompactPropertySerializer.Default.Deserialize<AllFileNamesContract>(buff, 0).AllFileNamesList);

            byte[] framed = new byte[] { 9, 9 };
            byte[] download = CompactPropertySerializer.Default.Serialize<DownloadContract>(new DownloadContract("x.bin"));
            byte[] withPrefix = new byte[framed.Length + download.Length];
            framed.CopyTo(withPrefix, 0);
            download.CopyTo(withPrefix, framed.Length);
            Assert.Equal("x.bin", CompactPropertySerializer.Default.Deserialize<DownloadContract>(withPrefix, framed.Length).FileName);
        }

        [Fact]
        public void NullAndEmptyListsStayApart()
        {
            byte[] nullList = CompactPropertySerializer.Default.Serialize<AllFileNamesContract>(new AllFileNamesContract());
            byte[] emptyList = CompactPropertySerializer.Default.Serialize<AllFileNamesContract>(new AllFileNamesContract { AllFileNamesList = new List<string>() });
            Assert.Null(CompactPropertySerializer.Default.Deserialize<AllFileNamesContract>(nullList, 0).AllFileNamesList);
            Assert.Empty(CompactPropertySerializer.Default.Deserialize<AllFileNamesContract>(emptyList, 0).AllFileNamesList);
        }
    }
}
