using Xunit;

namespace Domino.Tests
{
	public class ArrayRTests
	{
		[Fact]
		public void InitialCountAndRemovalsKeepWhatTheGameNeeds()
		{
			// The first argument is the initial Count: slots exist and are set by index.
			var packages = new ArrayR<int>(5);
			for (int i = 0; i < 5; i++)
				packages[i] = i * 10;

			// RemUntil(k) drops 0..k, so the seed packet at k+1 comes first.
			packages.RemUntil(1);
			Assert.Equal(new[] { 20, 30, 40 }, packages);

			// RemAt keeps the order of the rest.
			packages.RemAt(0);
			Assert.Equal(new[] { 30, 40 }, packages);

			// Insert at Count appends.
			packages.Insert(50, packages.Count);
			Assert.Equal(50, packages.LastElement);
			packages.Insert(35, 1);
			Assert.Equal(new[] { 30, 35, 40, 50 }, packages);
		}

		[Fact]
		public void ReplaceWithLastDrawsWithoutRepeats()
		{
			var available = new ArrayR<int>(28);
			for (int i = 0; i < 28; i++)
				available[i] = i;
			var random = new System.Random(7);
			var drawn = new System.Collections.Generic.HashSet<int>();
			while (available.Count > 0)
			{
				int idx = random.Next(available.Count);
				Assert.True(drawn.Add(available[idx]));
				available.ReplaceWithLast(idx);
			}
			Assert.Equal(28, drawn.Count);
		}

		[Fact]
		public void FindByValueAcceptsNullAndGrowthWorksWithZeroIncrement()
		{
			var names = new ArrayR<string>(0, 0);
			names.Add("a");
			names.Add(null);
			names.Add("b");
			Assert.Equal(1, names.FindByValue(null));
			Assert.Equal(2, names.FindByValue("b"));
			Assert.Equal(-1, names.FindByValue("c"));

			// Resize after clearing pads with default values.
			names.Clear();
			names.Resize(3);
			Assert.Equal(3, names.Count);
			Assert.Null(names[2]);
		}
	}
}
