/*
 * Runs end-to-end tests against the live example site rather than calling the control directly.
 * ExampleSite launches example/start.sh in a shell, polls Default.aspx until it answers, and kills
 * the process tree on Dispose. Through IClassFixture, xUnit shares one ExampleSite across every
 * test in ExampleSiteTests, so tests hit the same running server. The tests fetch the page, scrape
 * its __VIEWSTATE, post callbacks the way the client script would, and check the rendered form,
 * callback answers, input bounds, postback state and the embedded resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LoanCalculationControl.Tests
{
    /// <summary>
    /// Starts the example (example/start.sh: Mono's ASP.NET behind nginx) for the tests and stops it afterwards.
    /// </summary>
    public class ExampleSite : IDisposable
    {
        /// <summary>
        /// Computed once, at type initialisation, by walking up from the test binary's directory.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Relative paths such as "Default.aspx" resolve against this base address.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8085/") };
        private readonly Process _host;

        public ExampleSite()
        {
            _host = Process.Start(new ProcessStartInfo("sh", Path.Combine(Root, "example", "start.sh")));
            // Polls up to 120 times with a 500 ms pause, so about a minute in all. A refused
            // connection surfaces from .Result as AggregateException and is swallowed so the loop
            // retries, and a non-success status also retries.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (Client.GetAsync("Default.aspx").Result.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(500);
            }
            // The process is stopped here because a constructor that throws yields no object on
            // which a caller could later call Dispose.
            Dispose();
            throw new Exception("The example did not start on 127.0.0.1:8085");
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // Climbs one parent directory at a time until one contains example/start.sh.
            while (!File.Exists(Path.Combine(dir, "example", "start.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree of descendants, not only the sh process.
            _host.Kill(true);
            _host.WaitForExit();
        }
    }

    public class ExampleSiteTests : IClassFixture<ExampleSite>
    {
        private readonly ExampleSite _site;

        public ExampleSiteTests(ExampleSite site)
        {
            _site = site;
        }

        private string GetPage()
        {
            return _site.Client.GetStringAsync("Default.aspx").Result;
        }

        /// <summary>
        /// Posts the callback as the control's client script does and returns the answer.
        /// </summary>
        private string Callback(string id, string amount, string interest, string length)
        {
            // Each call takes __VIEWSTATE from a fresh GET, so callbacks never reuse view state
            // from an earlier request.
            string viewState = Regex.Match(GetPage(), "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            // __CALLBACKID names the control that answers; its inputs are posted as id_amount,
            // id_interest and id_length, and the callback parameter is the literal text "null".
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "__VIEWSTATE", viewState },
                { "__CALLBACKID", id },
                { "__CALLBACKPARAM", "null" },
                { id + "_amount", amount },
                { id + "_interest", interest },
                { id + "_length", length },
            });
            return _site.Client.PostAsync("Default.aspx", form).Result.Content.ReadAsStringAsync().Result;
        }

        [Theory]
        [InlineData("DefaultLoan", "Loan Amount:", "Interest Rate:", "Loan Term (years):", "Calculate")]
        [InlineData("OwnLoan", "Amount:", "Rate (%):", "Years:", "Show schedule")]
        public void PageRendersTheFormWithItsLabels(string id, string loan, string rate, string length, string calculate)
        {
            string page = GetPage();
            // Cuts the page down to one control's form, from 200 characters before its amount
            // input up to its results div, so assertions for one id can't match the other
            // control's markup. The odd spacing in the expected strings mirrors the rendered
            // markup exactly.
            string form = page.Substring(page.IndexOf(String.Format("name = \"{0}_amount\"", id)) - 200);
            form = form.Substring(0, form.IndexOf(String.Format("<div id = \"{0}_results\"></div>", id)));

            Assert.Contains(String.Format(">{0}</td><td><input class=\"LoanCalculationFormInput\" type=\"text\" name = \"{1}_amount\"", loan, id), form);
            Assert.Contains(String.Format(">{0}</td><td><input class=\"LoanCalculationFormInput\" type=\"text\"   name = \"{1}_interest\"", rate, id), form);
            Assert.Contains(String.Format(">{0}</td><td><input class=\"LoanCalculationFormInput\" type=\"text\"  name = \"{1}_length\"", length, id), form);
            Assert.Contains(String.Format("id = \"{0}\" type=\"button\" value= \"{1}\" onClick=\"javascript:LoanCalculation.InitRequest('{0}');", id, calculate), form);
            Assert.Contains("LoanCalculation.UpdateUI", form);
        }

        [Fact]
        public void CallbackAnswersTheScheduleWithASummaryRowEachYear()
        {
            // Substring(2) drops the "0|" that prefixes a successful answer, and the regex picks
            // out each innermost bracketed row. Worked case: 12000 at 12% for 1 year gives a 1%
            // monthly rate, a 1066.19 payment, 120 interest and 946.19 principal, leaving
            // 11053.81, which is shown as 11054. Row 0 is the header, rows 1–12 are months and
            // exactly one year-summary row follows.
            string[] rows = Regex.Matches(Callback("DefaultLoan", "12000", "12", "1").Substring(2), @"\[([^\[\]]*)\]").Select(m => m.Value).ToArray();
            Assert.Equal("['Month','Total Payment','Interest Rate Payment','Loan Payment','Loan Outstanding Balance']", rows[0]);
            Assert.Equal("['1','1066.19','120','946.19','11054']", rows[1]);
            Assert.Equal("['12','1066.19','10.56','1055.63','0']", rows[12]);
            Assert.Equal(new[] { "['Year 1, repayed 100%']" }, rows.Skip(13));

            // OwnLoan uses its own header labels. The regex pairs each month row with an
            // immediately following year summary, so the summaries must come after months 12, 24
            // and 36.
            string result = Callback("OwnLoan", "12000", "12", "3");
            Assert.StartsWith("0|[['No.','Total Payment','Interest Rate Payment','Loan Payment','Balance'],['1',", result);
            string[] years = Regex.Matches(result, @"\['(\d+)','[^\]]*\],\['Year (\d+), repayed [\d.]+%'\]").Select(m => m.Groups[1].Value + "/" + m.Groups[2].Value).ToArray();
            Assert.Equal(new[] { "12/1", "24/2", "36/3" }, years);
            Assert.EndsWith(",['Year 3, repayed 100%']]", result);
        }

        [Theory]
        [InlineData("99", "12", "1", "Input data exceeds allowed boundaries")]
        [InlineData("100000001", "12", "1", "Input data exceeds allowed boundaries")]
        [InlineData("12000", "0.99", "1", "Input data exceeds allowed boundaries")]
        [InlineData("12000", "25.01", "1", "Input data exceeds allowed boundaries")]
        [InlineData("12000", "12", "0", "Input data exceeds allowed boundaries")]
        [InlineData("12000", "12", "51", "Input data exceeds allowed boundaries")]
        [InlineData("", "12", "1", "Input string was not in a correct format.")]
        [InlineData("12000", "twelve", "1", "Input string was not in a correct format.")]
        public void CallbackAnswersAnErrorForInputsOutsideTheBoundsOrNotNumbers(string amount, string interest, string length, string message)
        {
            // An error answer is "e" followed by the message, with no "0|" prefix.
            Assert.Equal("e" + message, Callback("DefaultLoan", amount, interest, length));
        }

        [Fact]
        public void CallbackAcceptsTheBoundsThemselves()
        {
            // The bounds are inclusive: amount 100 to 100000000, rate 1 to 25 and term 1 to 50
            // years, with the cases just outside them rejected above.
            Assert.StartsWith("0|[['Month',", Callback("DefaultLoan", "100", "1", "50"));
            Assert.StartsWith("0|[['Month',", Callback("DefaultLoan", "100000000", "25", "1"));
        }

        [Fact]
        public void PostbackAfterACalculationKeepsTheEnteredInputs()
        {
            // A callback runs first, then an ordinary postback without __CALLBACKID, which must
            // re-render the inputs with the posted values.
            Callback("DefaultLoan", "12000", "12", "1");
            string viewState = Regex.Match(GetPage(), "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "__VIEWSTATE", viewState },
                { "DefaultLoan_amount", "12000" },
                { "DefaultLoan_interest", "12" },
                { "DefaultLoan_length", "1" },
            });
            string page = _site.Client.PostAsync("Default.aspx", form).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("name = \"DefaultLoan_amount\" value=\"12000\"", page);
            Assert.Contains("name = \"DefaultLoan_interest\" value=\"12\"", page);
            Assert.Contains("name = \"DefaultLoan_length\" value=\"1\"", page);
        }

        [Fact]
        public void PageLinksTheEmbeddedScriptAndStylesheetOnce()
        {
            string page = GetPage();
            // The href is HTML-encoded in the markup, so &amp; is unescaped before the fetch; the
            // served text must equal the source stylesheet.
            string[] css = Regex.Matches(page, "<link href=\"([^\"]*)\" rel=\"stylesheet\"").Select(m => m.Groups[1].Value).ToArray();
            Assert.Single(css);
            Assert.Equal(File.ReadAllText(Path.Combine(ExampleSite.Root, "src", "LoanCalculation.css")),
                _site.Client.GetStringAsync(css[0].Replace("&amp;", "&")).Result);

            string script = File.ReadAllText(Path.Combine(ExampleSite.Root, "src", "LoanCalculation.js"));
            // Other WebResource.axd scripts may appear on the page; at least one of them must
            // serve exactly the source script text.
            Assert.Contains(Regex.Matches(page, "<script src=\"(/WebResource.axd[^\"]*)\"").Select(m => m.Groups[1].Value),
                src => _site.Client.GetStringAsync(src).Result == script);
        }
    }
}
