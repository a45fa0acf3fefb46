using Xunit;
namespace NetExamClient.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() => Assert.Equal("Custom.html", new NetExamClient.Service.InfoFileService().GetFileName(SharedNetExam.Legacy.ETestProcedures.Urban, true));
    }
}
