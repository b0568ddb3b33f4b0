using System;
using System.IO;
using LorbeMex;
using Xunit;

namespace LorbeMex.Tests
{
    // The install folder screen: CheckDir's levels and TargetDir's choice of folder.
    public class SetupTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lorbemex-" + Guid.NewGuid().ToString("N"));

        public SetupTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            Setup.FakeFree = null;
            Directory.Delete(_dir, true);
        }

        [Theory]
        [InlineData(10L << 30, PathLevel.Ok, "")]
        [InlineData(1L << 30, PathLevel.Warn, "Pouco espaço")]
        [InlineData(100L << 20, PathLevel.Block, "Sem espaço")]
        public void FreeSpaceSetsTheLevel(long free, PathLevel level, string hint)
        {
            Setup.FakeFree = free;
            var (got, msg, freeText) = Setup.CheckDir(Path.Combine(_dir, "Lorvoro"));
            Assert.Equal(level, got);
            Assert.StartsWith(hint, msg);
            Assert.Equal("Livre neste disco: " + Fmt.Size(free), freeText);
        }

        [Theory]
        [InlineData("/", "Escolha uma subpasta, não a raiz do disco.")]
        [InlineData("pasta\0ruim", "Esse caminho não é válido.")]
        public void RootAndInvalidPathsAreBlocked(string path, string hint)
        {
            var (level, msg, _) = Setup.CheckDir(path);
            Assert.Equal(PathLevel.Block, level);
            Assert.Equal(hint, msg);
        }

        [Fact]
        public void TargetDirNestsOnlyIntoAFolderWithOtherFiles()
        {
            string missing = Path.Combine(_dir, "novo");
            Assert.Equal(missing, Setup.TargetDir(missing));
            Assert.Equal(_dir, Setup.TargetDir(_dir));
            File.WriteAllText(Path.Combine(_dir, "foto.png"), "");
            Assert.Equal(Path.Combine(_dir, "Lorvoro"), Setup.TargetDir(_dir));
            File.WriteAllText(Path.Combine(_dir, "Update.exe"), "");
            Assert.Equal(_dir, Setup.TargetDir(_dir));
        }
    }
}
