/*
 * These tests check that a world saved as file text decodes back to an equal JSON tree, and that
 * changing one character makes decoding throw a FormatException whose message starts with "World
 * file:". They also check that the VlqText number and string codecs round-trip their values and
 * refuse malformed input.
 */
using System;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Xunit;

namespace Torlavex.Tests
{
    // The world file: the text form the game saves and sends its world in.
    [Collection(Game.InProcess)]
    public class WorldFileTests
    {
        /// <summary>
        /// The sample mixes nested cells, negative and fractional numbers, a large integer, a
        /// boolean, a null, and a title with quotes, a percent sign and non-ASCII text.
        /// </summary>
        static JObject SampleWorld() => JObject.Parse(@"{
            ""revision"": 12, ""nextPlantId"": 7,
            ""cells"": { ""8d4a1"": { ""soil"": 0.25, ""plants"": [ { ""id"": ""p1"", ""species"": ""koaia"", ""plantedAt"": 1765843200000 } ] },
                         ""8d4a2"": { ""soil"": -3.5, ""plants"": [] } },
            ""goats"": [ { ""name"": ""Olu"", ""x"": 1.125, ""z"": -40, ""tame"": true, ""note"": null } ],
            ""title"": ""Kīpuka \""quoted\"" %20 ☕"" }");

        [Fact]
        public void A_world_comes_back_from_its_file_unchanged()
        {
            var world = SampleWorld();
            string text = WorldFileText.Encode(world);
            Assert.True(JToken.DeepEquals(world, WorldFileText.Decode(text)));
        }

        [Fact]
        public void A_changed_character_fails_the_checksum()
        {
            string text = WorldFileText.Encode(SampleWorld());
            int at = text.IndexOf("Olu", StringComparison.Ordinal);
            // Swapping "Olu" for "Ulo" keeps the text's length and changes only its content, so
            // the checksum is what must catch it.
            string broken = at >= 0 ? text.Substring(0, at) + "Ulo" + text.Substring(at + 3) : text.Replace('B', 'C');
            var error = Assert.Throws<FormatException>(() => WorldFileText.Decode(broken));
            Assert.StartsWith("World file:", error.Message);
        }

        [Fact]
        public void Numbers_round_trip_and_bad_digits_are_refused()
        {
            var writer = new VlqText.Writer();
            writer.Unsigned(100);
            writer.Signed(-3);
            writer.Unsigned(VlqText.MaxSafeInteger);
            writer.Float(-0.1);
            // The text must open with "kD", which pins the written form as well as the round trip.
            Assert.StartsWith("kD", writer.Text.ToString());
            var reader = new VlqText.Reader(writer.Text.ToString(), "test");
            Assert.Equal(100, reader.Unsigned());
            Assert.Equal(-3, reader.Signed());
            Assert.Equal(VlqText.MaxSafeInteger, reader.Unsigned());
            Assert.Equal(-0.1, reader.Float());
            // Done after four reads means the reader used up exactly what was written.
            Assert.True(reader.Done);
            Assert.Throws<FormatException>(() => new VlqText.Reader("k", "test").Unsigned());
            Assert.Throws<FormatException>(() => new VlqText.Reader("k!", "test").Unsigned());
            Assert.Throws<FormatException>(() => writer.Unsigned(-1));
            Assert.Throws<FormatException>(() => writer.Signed(VlqText.Limit + 1));
        }

        [Fact]
        public void Strings_escape_as_encodeURIComponent_and_broken_escapes_are_refused()
        {
            // The characters -_.!~*'() pass through unchanged, while the space, é and the emoji
            // become escaped UTF-8 bytes.
            Assert.Equal("a%20b%C3%A9%F0%9F%98%80-_.!~*'()", VlqText.EncodeUriComponent("a bé😀-_.!~*'()"));
            Assert.Equal("a bé😀", VlqText.DecodeUriComponent("a%20b%C3%A9%F0%9F%98%80"));
            // A cut-off UTF-8 sequence, a short escape and a lone surrogate each throw.
            Assert.Throws<FormatException>(() => VlqText.DecodeUriComponent("%C3x"));
            Assert.Throws<FormatException>(() => VlqText.DecodeUriComponent("ab%4"));
            Assert.Throws<FormatException>(() => VlqText.EncodeUriComponent("\ud800"));
            // Halves round up, so -2.5 gives -2.
            Assert.Equal(3, VlqText.JsRound(2.5));
            Assert.Equal(-2, VlqText.JsRound(-2.5));
        }
    }
}
