using System;
using System.Globalization;
using SolbeTec.Resources;
using SolbeTecResources.Example;
using Xunit;

namespace SolbeTecResources.Tests
{
	/// <summary>AnimCurveKeyframe (and ColourKeyframe), GMAIChat / GMAIChatEntry and GMObjectProperty.</summary>
	[Collection("003")]
	public class KeyframeChatAndPropertyTests
	{
		public KeyframeChatAndPropertyTests() => Host.SetUp();

		[Fact]
		public void CloneOfAKeyframeReferencingASharedCurve_KeepsFollowingTheCurve()
		{
			var curve = new GMAnimCurve();
			var keys = new AnimCurveKeyframe[] { new AnimCurveKeyframe(curve, false, null), new ColourKeyframe(curve, false, null) };

			foreach (var key in keys)
			{
				var clone = (AnimCurveKeyframe)key.Clone();
				Assert.Null(clone.EmbeddedAnimCurve);
				Assert.Same(curve, clone.AnimCurve);
			}
		}

		[Fact]
		public void ChatDates_ReadBackUnderADayFirstCulture()
		{
			var culture = CultureInfo.CurrentCulture;
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				var dt = new DateTime(2024, 3, 25, 14, 5, 6);

				var chat = GMAIChat.CreateNew(dt);
				var entry = chat.AddChatEntry("hello", dt, "assistant", false);

				Assert.Equal(dt, chat.lastModifiedDT);
				Assert.Equal(dt, entry.dateTime);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void RealPropertyTurnedInteger_UnderACommaDecimalCulture_KeepsItsWholePart()
		{
			var culture = CultureInfo.CurrentCulture;
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				var property = new GMObjectProperty { value = "2.5" };
				property.project = new GMProject();

				property.varType = eObjectPropertyType.Integer;

				Assert.Equal("2", property.value);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
