/*
 * Tests the shared MicroscopeCommon helpers without any device. They cover reading names from
 * command JSON, the JSON shape of responses, the text rules of number validation including the
 * plus/minus form, and a settings collection that loads, saves and renames presets. Each test
 * builds its own inputs. The settings test writes its files into a folder from TestFolder.Create.
 */
using System.IO;
using MicroscopeCommon.Commands;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void CommandNamesAreReadFromTheCommandJson()
        {
            const string command = "{\"ComponentName\":\"Stage\",\"CommandName\":\"Move\",\"Position\":\"Load\"}";
            Assert.Equal("Stage", CommandGeneric.GetComponentName(command));
            Assert.Equal("Move", CommandGeneric.GetCommandName(command));

            // A command without the asked key gives null rather than an empty string.
            Assert.Null(CommandGeneric.GetComponentName("{\"CommandName\":\"Move\"}"));
            Assert.Null(CommandGeneric.GetCommandName("{\"ComponentName\":\"Stage\"}"));
            // A value that is not a string does not count; a later string value does.
            Assert.Null(CommandGeneric.GetComponentName("{\"ComponentName\":3}"));
            Assert.Equal("Camera", CommandGeneric.GetComponentName("{\"ComponentName\":null,\"Inner\":{\"ComponentName\":\"Camera\"}}"));
        }

        [Fact]
        public void ResponsesSerializeSuccessErrorAndDeviceResult()
        {
            // The parameterless constructor is the plain success reply.
            var success = JObject.Parse(new ResponseGeneric().ToJsonString());
            Assert.True((bool)success["Success"]);
            // ErrorMessage is written as a JSON null rather than left out; had the key been
            // absent, the indexer would return null and reading Type would throw.
            Assert.Equal(JTokenType.Null, success["ErrorMessage"].Type);

            var error = JObject.Parse(new ResponseGeneric("Bad value.").ToJsonString());
            Assert.False((bool)error["Success"]);
            Assert.Equal("Bad value.", (string)error["ErrorMessage"]);

            // A DeviceResult built from a number is a success whose number appears as Time.
            var timed = JObject.Parse(new ResponseGeneric(new DeviceResult(12.5)).ToJsonString());
            Assert.True((bool)timed["Success"]);
            Assert.Equal(12.5, (double)timed["Time"]);

            // With two strings, the first becomes ErrorMessage; the second is not checked here.
            var failed = JObject.Parse(new ResponseGeneric(new DeviceResult("Not connected.", "Port closed.")).ToJsonString());
            Assert.False((bool)failed["Success"]);
            Assert.Equal("Not connected.", (string)failed["ErrorMessage"]);
        }

        [Fact]
        public void NumberValidationRules()
        {
            // Arguments are text, unit, precision, minimum, maximum and, optionally, whether zero
            // is allowed outside the range; a null return means the text is valid.
            Assert.Null(Number.Validate("12.5", "um", 1, 0, 100));
            Assert.Equal("Required value.", Number.Validate("", "um", 1, 0, 100));
            Assert.Equal("Value must be numeric.", Number.Validate("abc", "um", 1, 0, 100));
            // 101 is above the maximum of 100, so the message quotes both limits with the unit
            // appended.
            Assert.Equal("Value must be between 0um and 100um.", Number.Validate("101", "um", 1, 0, 100));
            // With zero allowed, 5 lies below the minimum 10 and is not zero, so the message adds
            // zero as the alternative.
            Assert.Equal("Value must be between 10um and 100um or 0um.", Number.Validate("5", "um", 0, 10, 100, true));
            Assert.Null(Number.Validate("0", "um", 0, 10, 100, true));
            // A trailing '!' skips only the range check.
            Assert.Null(Number.Validate("150!", "um", 0, 0, 100));
            // Precision 0 asks for an integer text.
            Assert.Equal("Value must be numeric.", Number.Validate("1.5", "", 0, 0, 100));
            Assert.Equal("Maximum precision of value is one digit after decimal point.", Number.Validate("1.25", "", 1, 0, 100));
            // The wording spells out a precision of one but writes 2 as a digit.
            Assert.Equal("Maximum precision of value is 2 digits after decimal point.", Number.Validate("1.255", "", 2, 0, 100));
            // A comma is a decimal point.
            Assert.Null(Number.Validate("2,5", "", 1, 0, 100));
        }

        [Fact]
        public void ArithmeticFormAddsOrSubtractsOneOperand()
        {
            // Assert.Equal on doubles is exact, so the parsed sum must compare equal to the
            // literal 0.3.
            Assert.Equal(0.3, Number.ParseDoubleArtmetic("0.1+0.2"));
            // The leading minus belongs to the first operand: -1 minus 2 gives -3.
            Assert.Equal(-3.0, Number.ParseDoubleArtmetic("-1-2"));
            // The operand after the operator may not carry its own sign.
            Assert.False(Number.TryParseDoubleArtmetic("1+-2", out _));
            // The integer form also takes the trailing '!': 10 minus 3 gives 7.
            Assert.Equal(7, Number.ParseIntArtmetic("10-3!"));
            Assert.Null(Number.ValidateAritmetic("40+2.5", "", 1, 0, 100));
            // The range check applies to the result: 90 plus 20 is 110, above 100; with an empty
            // unit the limits stand bare.
            Assert.Equal("Value must be between 0 and 100.", Number.ValidateAritmetic("90+20", "", 1, 0, 100));
            Assert.Equal("Value must be numeric or include plus/minus operators.", Number.ValidateAritmetic("4x", "", 1, 0, 100));
            // Plain Validate does not accept the operator form.
            Assert.Equal("Value must be numeric.", Number.Validate("40+2", "", 1, 0, 100));
        }

        [Fact]
        public void SettingsRoundTripThroughJsonDropsDuplicateNames()
        {
            string dir = TestFolder.Create();
            string file = Path.Combine(dir, "presets.json");
            // Name A appears twice.
            File.WriteAllText(file, "[{\"Name\":\"A\"},{\"Name\":\"B\"},{\"Name\":\"A\"}]");

            var collection = new DeviceSettingsCollection<DeviceSettingsModel>("Preset");
            collection.LoadItemsFromJsonFile(file);
            // The second A is dropped and file order is kept; NamesCollection holds the same list.
            Assert.Equal(new[] { "A", "B" }, collection.GetSettingsNames());
            Assert.Equal(new[] { "A", "B" }, collection.NamesCollection);
            // Items handed out point back at the collection that holds them.
            Assert.Same(collection, collection.GetItem("B").SettingsCollection);
            // The constructor's text is the prefix of generated names; Preset 1 clashes with
            // neither A nor B.
            Assert.Equal("Preset 1", collection.GetUniqueName());

            string saved = Path.Combine(dir, "saved.json");
            // A null return means the save succeeded; a failure returns text instead.
            Assert.Null(collection.SaveItemsToJsonFile(saved));
            // A file that can not be written is reported.
            Assert.NotNull(collection.SaveItemsToJsonFile(Path.Combine(dir, "missing", "saved.json")));
            var reloaded = new DeviceSettingsCollection<DeviceSettingsModel>("Preset");
            reloaded.LoadItemsFromJsonFile(saved);
            Assert.Equal(new[] { "A", "B" }, reloaded.GetSettingsNames());

            // A file that does not load leaves the collection as it was.
            reloaded.LoadItemsFromJsonFile(Path.Combine(dir, "missing.json"));
            // Still the two items read from the saved file.
            Assert.Equal(2, reloaded.Count);
            // Renaming A to B would duplicate B, so the rename is refused.
            Assert.Equal("Name must be unique.", reloaded.ValidateRename(reloaded.GetItem("A"), "B"));
            Assert.Equal("Name can not contain '_' character.", reloaded.ValidateRename(reloaded.GetItem("A"), "A_1"));
        }
    }
}
