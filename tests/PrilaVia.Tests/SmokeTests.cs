using Xunit;
namespace PrilaVia.Tests {
public class SmokeTests { [Fact] public void Runs() { Assert.Equal(10.0, SpeedSample.Rate(1250000, 1000)); } }
}
