using Xunit;
namespace DorriTix.Tests
{
    public class Prueba
    {
        [Fact]
        public void Carga()
        {
            Assert.True(ImporteParser.TryParse("12,50", out decimal v)); Assert.Equal(12.5m, v);
        }
    }
}
