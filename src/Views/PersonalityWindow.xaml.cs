using System;
using System.Linq;
using System.Windows;
using CynoVo.Data;
using CynoVo.Services;
using Microsoft.Web.WebView2.Core;

namespace CynoVo.Views
{
    /// <summary>"Find Your Spending Personality" — hosts the personality-test page in WebView2.
    /// The page posts the answer indices back; they are scored and the result is stored
    /// in the settings.</summary>
    public partial class PersonalityWindow : Window
    {
        private readonly Db _db;
        private readonly bool _devMode;

        /// <param name="devMode">True to show the Developer's Insight page instead of the test.</param>
        public PersonalityWindow(Db db, bool devMode)
        {
            InitializeComponent();
            _db = db;
            _devMode = devMode;
            if (devMode) Title = "Developer's Insight — Spending Personality";
            Loaded += OnLoaded;
            // Dispose errors are swallowed so closing the window never throws, even if the control
            // was never initialized.
            Closed += (_, _) => { try { View.Dispose(); } catch { } };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the runtime is missing this throws, the fallback text stays visible and no
                // page or message handler is attached.
                await View.EnsureCoreWebView2Async();
                Fallback.Visibility = Visibility.Collapsed;
                View.CoreWebView2.WebMessageReceived += OnWebMessage;
                View.NavigateToString(_devMode
                    ? PersonalityService.BuildDeveloperInsightHtml()
                    : PersonalityService.BuildTestHtml());
            }
            catch
            {
                Fallback.Text = "The WebView2 runtime is required for this feature.";
            }
        }

        /// <summary>
        /// Any malformed message, missing property, non-integer answer or scoring error is
        /// swallowed by the catch below, leaving settings unchanged.
        /// </summary>
        private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try { json = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (string.IsNullOrWhiteSpace(json)) return;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var type = doc.RootElement.GetProperty("type").GetString();
                // A close request from the page closes the window without saving anything.
                if (type == "close") { Close(); return; }
                if (type == "answers")
                {
                    var answers = doc.RootElement.GetProperty("answers").EnumerateArray()
                               .Select(a => a.GetInt32()).ToList();
                    PersonaResult result = PersonalityService.Score(answers);

                    // The three settings are written one after another, so a failure partway can
                    // leave the archetype stored without a matching date.
                    _db.SetSetting("PersonalityArchetype", result.Archetype);
                    _db.SetSetting("PersonalityBudgetStyle", result.BudgetStyle);
                    _db.SetSetting("PersonalityTakenAt", DateTime.Now.ToString("yyyy-MM-dd"));

                    // Hand the outcome to the page so it can render the reveal in place.
                    string payload = PersonalityService.ResultJson(result);
                    // The payload is inlined as a script literal, so it must stay valid JSON for
                    // showResult to receive it.
                    await View.CoreWebView2.ExecuteScriptAsync("showResult(" + payload + ")");
                }
            }
            catch { }
        }
    }
}
