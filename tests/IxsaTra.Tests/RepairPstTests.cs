using IxsaTra.Models;
using IxsaTra.Services;
using Xunit;

namespace IxsaTra.Tests
{
    public sealed class RepairPstTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("IxsaTraRepair").FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task RepairRefusesBadArgumentsBeforeAnyWork()
        {
            var repair = new RepairPst();
            string existing = Path.Combine(_folder, "a.pst");
            File.WriteAllBytes(existing, new byte[600]);

            PstRepairResult empty = await repair.RepairAsync("", _folder);
            PstRepairResult missing = await repair.RepairAsync(Path.Combine(_folder, "missing.pst"), _folder);
            PstRepairResult noOutput = await repair.RepairAsync(existing, " ");

            Assert.False(empty.IsSuccess);
            Assert.Equal("Source PST path is empty.", empty.ErrorMessage);
            Assert.Equal("Source PST file does not exist.", missing.ErrorMessage);
            Assert.Equal("Output folder is empty.", noOutput.ErrorMessage);
            Assert.Single(Directory.GetFiles(_folder));
        }
    }
}
