using GalleDor;
using Xunit;

public class ProbeTests
{
    [Fact]
    public void ConnectionTestAnswersOk()
    {
        Assert.Equal("OK", new EbpOpenLine("Data Source=127.0.0.1,14330;User ID=sa;Password=x", "SQL", "Demo").ConnectionTest("1"));
    }
}
