/*
 * Tests of declared dialog answers at the gateway: ToolGateway.ConfigureDialogAnswers checks them
 * against the message catalogue of the instance the next call goes to and keeps nothing when no
 * document stamp can be read. The stand-in runs in this process and writes its catalogue into the
 * test's own data folder, as the add-in does.
 */
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

[Collection("Gateway")]
public class DialogAnswerTests
{
    private static JArray Answer(string code, string button) => new() { new JObject { ["code"] = code, ["button"] = button } };

    [Fact]
    public async Task AnswersAreCheckedAgainstTheTargetsOwnCatalogueAndNeedADocumentStamp()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start(2026);
        RevitMessageLookup.RootOverride = scope.DataDir;
        try
        {
            // The stand-in's descriptor names a build and language, so a year-only file is not its catalogue.
            var own = RevitMessageLookup.CachePath(2026, revit.Build, revit.Language);
            File.Move(own, own + ".away");
            File.Copy(own + ".away", RevitMessageLookup.CachePath(2026));
            var unavailable = Assert.Throws<ArgumentException>(() => ToolGateway.ConfigureDialogAnswers(Answer("Unresolved_References", "1001"), "next", false));
            Assert.Contains("catalogue is unavailable", unavailable.Message);
            File.Move(own + ".away", own);

            var denied = Assert.Throws<ArgumentException>(() => ToolGateway.ConfigureDialogAnswers(Answer("Save_File", "Yes"), "next", false));
            Assert.Contains("denied", denied.Message);
            // The stand-in publishes no document stamp, and none can be read off Windows.
            var valid = ToolGateway.ConfigureDialogAnswers(Answer("Unresolved_References", "1001"), "session", false);
            Assert.Equal("DOCUMENT_CHANGED", valid.Value<string>("error"));

            var write = JObject.Parse(await ToolGateway.CallAsync("create_level", new { elevation = 0 }));
            Assert.Null(Assert.Single(revit.Received)["dialog_answers"]);
            Assert.Null(write["_dialogAnswers"]);
        }
        finally { RevitMessageLookup.RootOverride = null; }
    }
}
