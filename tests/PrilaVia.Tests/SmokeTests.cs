using Xunit;
namespace PrilaVia.Tests {
public class SmokeTests { [Fact] public void Runs() { Assert.True(true); } }
}
