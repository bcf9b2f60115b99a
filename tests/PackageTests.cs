using System.IO;
using Communication.Model;
using Xunit;

namespace Communication.Tests
{
    public class PackageTests
    {
        [Fact]
        public void OneFileMakesAFilePackageAndSeveralAMultiFilePackage()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.bin");
            File.WriteAllText(a, "12345");
            File.WriteAllBytes(b, new byte[7]);

            var one = Assert.IsType<PacketFile>(CommunicationLayer.Instance.CreatePackageFrom(a));
            Assert.Equal("a.txt", one.Name);
            Assert.Equal(a, one.FileFullPath);
            Assert.Equal(5, one.FileSize);

            var many = Assert.IsType<PacketMultiFile>(CommunicationLayer.Instance.CreatePackageFrom(new[] { a, b }));
            Assert.Equal(new[] { a, b }, many.InnerFiles.ConvertAll(f => f.FileFullPath));
            Assert.Equal(12, many.Size);

            var received = new PacketMultiFile(2);
            received.SetFullPathName(0, a);
            Assert.StartsWith("a.txt", received.Name);
            Directory.Delete(dir, true);
        }
    }
}
