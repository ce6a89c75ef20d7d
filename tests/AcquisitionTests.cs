using Xunit;

namespace ELNODOR.VDAS.VdasPlus.Tests {
	public class AcquisitionTests {
		[Fact]
		public void Smoke() {
			using(VdasPlusData data = new VdasPlusData()) {
				Assert.NotNull(data.Parameters);
				data.StopThreads();
			}
		}
	}
}
