/*
 * Checks that cloning an AudioKeyframe keeps its Mode value.
 */
using SolbeTec.Resources;
using Xunit;

namespace SolbeTecResources.Tests
{
	[Collection("003")]
	public class AudioKeyframeTests
	{
		[Fact]
		public void Clone_KeepsTheMode()
		{
			var clone = (AudioKeyframe)new AudioKeyframe { Mode = eSoundMode.Loop }.Clone();

			Assert.Equal(eSoundMode.Loop, clone.Mode);
		}
	}
}
