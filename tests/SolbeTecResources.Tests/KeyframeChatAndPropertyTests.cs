/*
 * Checks four behaviours of keyframes, AI chats and object properties, each test building its own
 * objects after the constructor calls Host.SetUp. Two tests switch the current culture to German
 * and restore it in a finally block, so a failing assertion cannot leave later tests in the shared
 * "003" collection running under that culture.
 */
using System;
using System.Globalization;
using System.IO;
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
				// Both the base AnimCurveKeyframe and its ColourKeyframe subclass are cloned, and
				// each clone must share the curve by reference rather than embed a copy of it.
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
				// German formats dates day-first and uses a comma as the decimal separator, so a
				// date written and re-read with the current culture would swap or reject day 25
				// and month 3.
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
		public void ChatWhoseContentFileCannotBeRead_DoesNotSaveOverIt()
		{
			var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				var chat = GMAIChat.CreateNew(DateTime.Now);
				chat.displayName = "hello";
				chat.ConsiderMakingChatFilePath(folder);
				chat.Save();
				// The content file now holds text that Save did not write, and the final assertion
				// expects the second Save to leave it exactly as it is.
				File.WriteAllText(chat.ChatContentFilePath, "history");

				var reopened = GMAIChat.CreateFromFile(chat.ChatFilePath);
				reopened.LoadContentThenDo(null);
				reopened.Save();

				Assert.Equal("history", File.ReadAllText(chat.ChatContentFilePath));
			}
			finally
			{
				Directory.Delete(folder, true);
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

				// The expected "2" is the whole part of 2.5, which the code can only get if it
				// reads the dot as the decimal point, whatever the current culture.
				Assert.Equal("2", property.value);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
