/*
 * Drives the data engine through its command protocol to check system settings and experiment
 * setups. Each test builds its own Engine and sends commands in one of two ways: as a typed
 * request whose named answer event comes back as JSON, or as raw lines built with Engine.Line. The
 * tests expect saves to replace earlier values under the same setting key or app type, and queries
 * to return the latest value. Stored data must survive a Restart. Unreadable lines and throwing
 * handlers go to Errors, while the following lines are still answered.
 */
using System;
using System.Linq;
using Xunit;

namespace DataEngine.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsAreQueriedWithTheirLastValue()
        {
            // The using block disposes the engine at the end of the test. The counts asserted
            // below assume the engine starts with no stored settings.
            using (var engine = new Engine())
            {
                var saved = engine.Send("ISystemSettingSaveReturnEvent", "SystemSettingSaveCommand",
                    new { CorrelationId = Guid.NewGuid(), SettingData = new { Key = "Language", Value = "en" } });
                // A save is answered with IsSucceeded, read here from the
                // ISystemSettingSaveReturnEvent returned for the typed request.
                Assert.True(saved.GetProperty("IsSucceeded").GetBoolean());
                // Two raw lines go in one Send. Theme is new, and Language is saved a second time,
                // so the store must replace the earlier "en" rather than add a row. That is why
                // the query below expects two entries, not three.
                engine.Send(Engine.Line("SystemSettingSaveCommand", new { SettingData = new { Key = "Theme", Value = "dark" } }),
                    Engine.Line("SystemSettingSaveCommand", new { SettingData = new { Key = "Language", Value = "de" } }));

                var query = engine.Send("ISystemSettingQueryReturnEvent", "SystemSettingQueryCommand", new { });

                Assert.True(query.GetProperty("IsSucceeded").GetBoolean());
                // ToDictionary throws on a duplicate key, so this line also proves that Language
                // comes back only once.
                var settings = query.GetProperty("SettingDataList").EnumerateArray()
                    .ToDictionary(s => s.GetProperty("Key").GetString(), s => s.GetProperty("Value").GetString());
                Assert.Equal(2, settings.Count);
                Assert.Equal("de", settings["Language"]);
                Assert.Equal("dark", settings["Theme"]);
            }
        }

        [Fact]
        public void ExperimentSetupIsSavedPerAppTypeAndUpdated()
        {
            using (var engine = new Engine())
            {
                // The first save for dsDNA is sent as a raw line without reading its event. The
                // second save for the same app type must replace it, changing baseline from 340 to
                // 350 and adding unit.
                engine.Send(Engine.Line("ExperimentSetupSaveCommand", new { SetupData = new { AppType = "dsDNA", Settings = new { baseline = 340 } } }));
                var saved = engine.Send("IExperimentSetupSaveReturnEvent", "ExperimentSetupSaveCommand",
                    new { SetupData = new { AppType = "dsDNA", Settings = new { baseline = 350, unit = "ng/uL" } } });
                Assert.True(saved.GetProperty("IsSaved").GetBoolean());

                var setup = engine.Send("IExperimentSetupQueryReturnEvent", "ExperimentSetupQueryCommand",
                    new { SetupData = new { AppType = "dsDNA" } }).GetProperty("SetupData");

                Assert.Equal("dsDNA", setup.GetProperty("AppType").GetString());
                // The number 350 was sent as a JSON number but comes back as a string, so Settings
                // values are read with GetString.
                Assert.Equal("350", setup.GetProperty("Settings").GetProperty("baseline").GetString());
                Assert.Equal("ng/uL", setup.GetProperty("Settings").GetProperty("unit").GetString());
            }
        }

        [Fact]
        public void SetupOfAnAppTypeNeverSavedIsAnsweredWithoutData()
        {
            using (var engine = new Engine())
            {
                // A save with an empty payload still answers IsSaved true. It stores nothing for
                // RNA, so the query below must answer with SetupData as JSON null rather than
                // leaving the property out.
                var saved = engine.Send("IExperimentSetupSaveReturnEvent", "ExperimentSetupSaveCommand", new { });
                Assert.True(saved.GetProperty("IsSaved").GetBoolean());

                var query = engine.Send("IExperimentSetupQueryReturnEvent", "ExperimentSetupQueryCommand",
                    new { SetupData = new { AppType = "RNA" } });

                Assert.Equal(System.Text.Json.JsonValueKind.Null, query.GetProperty("SetupData").ValueKind);
            }
        }

        [Fact]
        public void SavedDataIsThereAfterARestart()
        {
            using (var engine = new Engine())
            {
                engine.Send(Engine.Line("SystemSettingSaveCommand", new { SettingData = new { Key = "Language", Value = "fr" } }),
                    Engine.Line("ExperimentSetupSaveCommand", new { SetupData = new { AppType = "UVVis", Settings = new { wavelength = 280 } } }));

                // Both the Language setting and the UVVis setup saved above must be read back
                // after the restart.
                engine.Restart();

                var settings = engine.Send("ISystemSettingQueryReturnEvent", "SystemSettingQueryCommand", new { });
                // Index 0 is safe only because this test saves a single setting.
                Assert.Equal("fr", settings.GetProperty("SettingDataList")[0].GetProperty("Value").GetString());
                var setup = engine.Send("IExperimentSetupQueryReturnEvent", "ExperimentSetupQueryCommand", new { SetupData = new { AppType = "UVVis" } });
                Assert.Equal("280", setup.GetProperty("SetupData").GetProperty("Settings").GetProperty("wavelength").GetString());
            }
        }

        [Fact]
        public void UnreadableLinesAreReportedAndSkipped()
        {
            using (var engine = new Engine())
            {
                // Five lines: an unknown command, a command with broken JSON, a comment, an empty
                // line and a valid query. Only the last produces an event, so exactly one event is
                // expected.
                var events = engine.Send("NoSuchCommand {}", "SystemSettingQueryCommand {not json", "# a comment", "",
                    "SystemSettingQueryCommand {}");

                // The error text must name the unknown command, and it must report the broken line
                // with "does not parse".
                Assert.Contains("NoSuchCommand", engine.Errors.ToString());
                Assert.Contains("does not parse", engine.Errors.ToString());
                Assert.Equal("ISystemSettingQueryReturnEvent", Assert.Single(events).Type);
            }
        }

        [Fact]
        public void AHandlerThatThrowsIsReportedAndTheNextLineIsAnswered()
        {
            using (var engine = new Engine())
            {
                // The text "not-a-guid" makes the export query handler throw a Guid format error.
                // Errors records the command name together with the exception message, and the
                // query on the next line is still answered.
                var events = engine.Send("QueryExpForExportCommand {\"ExperimentID\":\"not-a-guid\"}", "SystemSettingQueryCommand {}");

                Assert.Contains("The handler of 'QueryExpForExportCommand' failed: Unrecognized Guid format.", engine.Errors.ToString());
                Assert.Equal("ISystemSettingQueryReturnEvent", Assert.Single(events).Type);
            }
        }
    }
}
