/*
 * Checks that a patch between two scripts whose tag lists differ in length gives back a GMScript
 * that carries the shorter list.
 */
using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTecResources.Example;
using Xunit;

namespace SolbeTecResources.Tests
{
	[Collection("003")]
	public class ResourcePatchTests
	{
		[Fact]
		public void Apply_RebuildsTheParentTypeWithAShrunkenList()
		{
			Host.SetUp();
			var from = new GMScript { name = "scr_a", tags = new List<string> { "a", "b", "c", "d" } };
			var to = new GMScript { name = "scr_a", tags = new List<string> { "a", "b" } };

			var result = Assert.IsType<GMScript>(ResourcePatch.New(from, to).Apply());

			Assert.Equal(new[] { "a", "b" }, result.tags);
		}
	}
}
