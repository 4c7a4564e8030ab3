/*
 * Drives a Chrome browser on a background task that logs in to a configured site, opens a target
 * page and keeps counting how often each enabled phrase appears as an exact text item on it. Start
 * launches RunLoop, which starts the browser and calls EnsureLoggedInAndOpenTarget. Every half
 * second it picks the phrases whose own interval has elapsed and passes them to ScanOnce. ScanOnce
 * gathers page text through CollectPageTexts, counts matches, passes the counts to Db, sends email
 * when a threshold is reached and raises ScanCompleted. _driver, _cts and _pageReady are shared
 * between the loop and Stop. ScanCompleted fires on the background task, and Log does too except
 * for Stop's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using Path = System.IO.Path;

namespace ERWebWatcher
{
    public sealed class WatcherService : IDisposable
    {
        /// <summary>
        /// Each message arrives already prefixed by WriteLog with a local HH:mm:ss timestamp.
        /// </summary>
        public event Action<string>? Log;
        /// <summary>
        /// Raised after each scan with a map keyed case-insensitively by trimmed phrase, holding
        /// only the phrases that were due in that scan.
        /// </summary>
        public event Action<IReadOnlyDictionary<string, int>>? ScanCompleted;

        /// <summary>
        /// Browser of the current run, set by RunLoop once Chrome starts and cleared by Stop or by
        /// RunLoop's finally block.
        /// </summary>
        private IWebDriver? _driver;
        /// <summary>
        /// Its presence is what IsRunning reports, and Start refuses a second run while it is set.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Counts scans for the life of this instance; Stop does not reset it, so numbering
        /// continues across runs.
        /// </summary>
        private int _scanNo;
        /// <summary>
        /// True once the target page loaded without a login form; it lets
        /// EnsureLoggedInAndOpenTarget return early and is cleared whenever a re-login is needed.
        /// </summary>
        private bool _pageReady;

        public bool IsRunning => _cts is not null;

        /// <summary>
        /// Returns at once if a run is active; otherwise it creates a new token source and starts
        /// RunLoop on the thread pool without awaiting it, so failures surface only through Log.
        /// </summary>
        public void Start(AppSettings settings)
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => RunLoop(settings, token));
        }

        public void Stop()
        {
            // Cancels the loop and quits the browser right away; RunLoop's finally block then
            // quits it again, which does nothing.
            _cts?.Cancel();
            // Cleared before the browser is quit, so IsRunning reads false straight away.
            _cts = null;
            _pageReady = false;
            // Quit errors are swallowed so Stop always completes and logs.
            try { _driver?.Quit(); } catch { }
            _driver?.Dispose();
            _driver = null;
            WriteLog("Stopped");
        }

        /// <summary>
        /// Runs until cancelled or a fatal error. Chrome startup and the first login sit outside
        /// the inner try, so a failure there ends the run with a FATAL log. Errors inside the loop
        /// lead to a re-login attempt, and the loop carries on.
        /// </summary>
        private async Task RunLoop(AppSettings settings, CancellationToken token)
        {
            // Next scan time per distinct trimmed phrase; DateTime.MinValue makes every phrase due
            // on the first pass, and phrases differing only in case share one entry.
            var nextDue = settings.PhraseSettings
                .Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Phrase))
                .Select(p => p.Phrase.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(p => p, _ => DateTime.MinValue, StringComparer.OrdinalIgnoreCase);
            // Local reference to this run's browser, so the finally block shuts down this run's
            // Chrome even after Stop has cleared _driver.
            IWebDriver? driver = null;

            try
            {
                var options = new ChromeOptions();

                if (settings.Headless)
                {
                    options.AddArgument("--headless=new");
                }

                options.AddArgument("--disable-gpu");
                options.AddArgument("--no-sandbox");
                options.AddArgument("--window-size=1920,1080");
                options.AddArgument("--disable-dev-shm-usage");
                options.AddArgument("--disable-notifications");
                options.AddArgument("--allow-running-insecure-content");
                options.AddArgument("--log-level=3");
                options.AddArgument("--silent");
                // Removing the enable-logging switch that ChromeDriver adds by default, together
                // with --log-level=3 and --silent, keeps Chrome's console output down.
                options.AddExcludedArgument("enable-logging");
                options.AddAdditionalOption("useAutomationExtension", false);

                // The driver service hides its console window and startup diagnostics, so no extra
                // window appears beside the app.
                var chromeService = ChromeDriverService.CreateDefaultService();
                chromeService.HideCommandPromptWindow = true;
                chromeService.SuppressInitialDiagnosticInformation = true;
                chromeService.EnableVerboseLogging = false;

                _driver = driver = new ChromeDriver(chromeService, options);
                // A navigation slower than 45 seconds throws: inside the loop the catch turns this
                // into a re-login attempt, but during the first login it ends the run.
                _driver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(45);

                WriteLog(settings.Headless ? "Chrome started in background mode" : "Chrome started in visible mode");

                await EnsureLoggedInAndOpenTarget(settings, token);

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Checked on every pass so that an expired session is caught before a
                        // login page gets scanned.
                        if (LoginFormVisible())
                        {
                            WriteLog("Session expired or login page detected. Logging in again...");
                            _pageReady = false;
                            await EnsureLoggedInAndOpenTarget(settings, token);
                        }

                        // Phrases are read from settings again on each pass, and one missing from
                        // nextDue counts as due. Example: a phrase with IntervalSeconds 30 whose
                        // scan ends at 10:00:00 is next picked on the first pass at or after
                        // 10:00:30.
                        var now = DateTime.Now;
                        var due = settings.PhraseSettings
                            .Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Phrase))
                            .Where(p => !nextDue.TryGetValue(p.Phrase.Trim(), out var t) || t <= now)
                            .ToList();

                        if (due.Count > 0)
                        {
                            await ScanOnce(settings, due, token);

                            // The next due time is taken after the scan finishes, so scan time
                            // adds to the interval, and intervals below 1 second become 1. If
                            // ScanOnce throws, these phrases keep their old due time and are
                            // retried on the next pass.
                            foreach (var item in due)
                            {
                                nextDue[item.Phrase.Trim()] = DateTime.Now.AddSeconds(Math.Max(1, item.IntervalSeconds));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("ERROR: " + ex.Message);

                        // Forcing _pageReady false makes EnsureLoggedInAndOpenTarget reload the
                        // login page instead of returning early.
                        _pageReady = false;
                        try
                        {
                            await EnsureLoggedInAndOpenTarget(settings, token);
                        }
                        catch (Exception loginEx)
                        {
                            // A login failure here is only logged; the loop keeps going and tries
                            // again on a later pass.
                            WriteLog("LOGIN ERROR: " + loginEx.Message);
                        }
                    }

                    // Sets how often due times are checked; cancellation during this wait throws
                    // OperationCanceledException, which ends the loop without a log entry.
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                WriteLog("FATAL: " + ex.Message);
            }
            finally
            {
                // Runs on both cancellation and fatal error, so this run's browser is shut down.
                // IsRunning turns false without calling Stop, unless Stop and a new Start came
                // first: the new run's browser and token source are then left alone.
                try { driver?.Quit(); } catch { }
                driver?.Dispose();
                if (_cts is null || _cts.Token == token)
                {
                    _driver = null;
                    _cts = null;
                    _pageReady = false;
                }
            }
        }

        /// <summary>
        /// Returns at once if the page is marked ready and shows no login form. Otherwise it opens
        /// the login URL and fills and submits the credentials when a form is visible. It then goes
        /// to TargetUrl, or stays on the login URL when TargetUrl is blank. Throws when an input is
        /// missing, when the form does not go away within 20 seconds, or when the target shows a
        /// login form.
        /// </summary>
        private async Task EnsureLoggedInAndOpenTarget(AppSettings settings, CancellationToken token)
        {
            if (_driver is null)
                throw new InvalidOperationException("Browser is not ready");

            if (_pageReady && !LoginFormVisible())
                return;

            if (string.IsNullOrWhiteSpace(settings.LoginUrl))
                throw new InvalidOperationException("Login URL is empty");

            var loginUrl = NormalizeUrl(settings.LoginUrl);

            WriteLog("Opening login page...");
            _driver.Navigate().GoToUrl(loginUrl);

            // The result of the wait is not checked, so a page still loading after 20 seconds is
            // used as it stands.
            await WaitForDocumentReady(token, 20);

            if (LoginFormVisible())
            {
                WriteLog("Login form detected");

                var username = FindUsernameInput()
                    ?? throw new InvalidOperationException("Username input was not found");

                var password = FindPasswordInput()
                    ?? throw new InvalidOperationException("Password input was not found");

                // Clearing first keeps typed text from being appended to prefilled values.
                username.Clear();
                username.SendKeys(settings.Username);

                password.Clear();
                password.SendKeys(settings.Password);

                var loginButton = FindLoginButton();

                // Without a visible submit button, pressing Enter in the password box submits the
                // form.
                if (loginButton is not null)
                {
                    loginButton.Click();
                }
                else
                {
                    password.SendKeys(OpenQA.Selenium.Keys.Enter);
                }

                // Success means only that the login form disappeared within 20 seconds; nothing
                // else about the session is checked.
                var loginSucceeded = await WaitUntil(
                    () => !LoginFormVisible(),
                    token,
                    20);

                if (!loginSucceeded)
                    throw new InvalidOperationException("Login did not complete. Check username and password");

                WriteLog("Login successful");
            }
            else
            {
                WriteLog("Existing session detected; login was not required");
            }

            var targetUrl = string.IsNullOrWhiteSpace(settings.TargetUrl)
                ? loginUrl
                : NormalizeUrl(settings.TargetUrl);

            // Skips navigation when the browser is already there, comparing URLs after trimming,
            // dropping trailing slashes and lowercasing.
            if (!UrlsEquivalent(_driver.Url, targetUrl))
            {
                WriteLog("Opening target page...");
                _driver.Navigate().GoToUrl(targetUrl);
                await WaitForDocumentReady(token, 20);
            }

            if (LoginFormVisible())
                throw new InvalidOperationException("Target page redirected back to login");

            _pageReady = true;
            WriteLog("Target page is ready; live monitoring started");
        }

        /// <summary>
        /// Runs synchronously although it returns a Task. For each due phrase it counts the
        /// collected text items equal to that phrase after whitespace normalisation, ignoring case;
        /// substrings do not count. Example: the items 'Open', 'open ' and 'Open case' give the
        /// phrase 'Open' a count of 2.
        /// </summary>
        private Task ScanOnce(
            AppSettings settings,
            IReadOnlyList<PhraseSetting> duePhrases,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (_driver is null)
                throw new InvalidOperationException("Browser is not ready");

            var uiItems = new List<string>();
            CollectPageTexts(_driver, uiItems, token);

            // Items that normalise to empty are dropped; the DOM item count in the log is this
            // filtered total.
            var texts = uiItems
                .Select(Normalize)
                .Where(x => x.Length > 0)
                .ToArray();

            var scanResults = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in duePhrases)
            {
                var phrase = item.Phrase.Trim();
                var normalizedPhrase = Normalize(phrase);

                scanResults[phrase] = texts.Count(x =>
                    string.Equals(x, normalizedPhrase, StringComparison.OrdinalIgnoreCase));
            }

            // Incremented before saving, so the first saved scan is #1.
            _scanNo++;
            Db.SaveScan(_scanNo, scanResults);

            WriteLog(
                $"Scan #{_scanNo} saved | DOM items={texts.Length} | " +
                string.Join(" | ", scanResults.Select(x => $"{x.Key}={x.Value}")));

            foreach (var item in duePhrases)
            {
                var phrase = item.Phrase.Trim();
                var count = scanResults[phrase];
                // A threshold below 1 is treated as 1, so with AlertThreshold 0 any single match
                // reaches it.
                var threshold = Math.Max(1, item.AlertThreshold);

                if (count < threshold)
                    continue;

                if (!settings.EnableEmail)
                {
                    WriteLog($"Alert reached for {phrase}, but email alerts are disabled");
                    continue;
                }

                // The alert is skipped when Db.AlertExists reports one for this phrase, today's
                // date and this threshold; TryRegisterAlert runs only after Send succeeds.
                if (Db.AlertExists(phrase, DateTime.Today, threshold))
                {
                    WriteLog($"Alert already sent today for {phrase} at threshold {threshold}");
                    continue;
                }

                try
                {
                    EmailService.Send(settings, phrase, count);
                    Db.TryRegisterAlert(phrase, DateTime.Today, threshold);

                    WriteLog($"Email alert sent for {phrase} to {settings.AlertEmails.Count} recipient(s)");
                }
                catch (Exception ex)
                {
                    WriteLog("Email ERROR: " + ex.Message + " | It will retry on the next scan.");
                }
            }

            // Raised only after saving and alert handling finish; an exception earlier in the
            // method skips it.
            ScanCompleted?.Invoke(scanResults);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Recursive: it scrolls the current document so lazily loaded content appears, reads its
        /// text through JavaScript, then does the same inside each frame, appending everything to
        /// output in that order.
        /// </summary>
        private static void CollectPageTexts(
            IWebDriver driver,
            List<string> output,
            CancellationToken token)
        {
            var js = (IJavaScriptExecutor)driver;

            // 1) Load the whole current table/grid by scrolling.
            long lastHeight = -1;

            // Stops after 40 scrolls or as soon as two height readings in a row match, and the 100
            // ms sleep gives new content time to load. Example: heights 2000, 3500, 3500 stop on
            // the third pass.
            for (int i = 0; i < 40; i++)
            {
                token.ThrowIfCancellationRequested();

                var height = Convert.ToInt64(js.ExecuteScript(
                    "return Math.max(document.body?.scrollHeight||0, document.documentElement?.scrollHeight||0);"));

                js.ExecuteScript("window.scrollTo(0, arguments[0]);", height);
                Thread.Sleep(100);

                if (height == lastHeight)
                    break;

                lastHeight = height;
            }

            // Scrolls back to the top before the text is read.
            js.ExecuteScript("window.scrollTo(0,0);");

            // 2) Collect visible and scroll-loaded cell values from the DOM.
            var results = (IReadOnlyCollection<object>)js.ExecuteScript(@"
            const result = [];
            const add = v => {
                if (typeof v !== 'string') return;
                v = v.replace(/\u00a0/g, ' ').replace(/\s+/g, ' ').trim();
                if (v) result.push(v);
            };

            document.querySelectorAll('td,th,[role=cell],[role=gridcell],[role=rowheader],[role=columnheader]').forEach(e => add(e.innerText));

            document.querySelectorAll('body *').forEach(e => {
                if (e.children.length === 0) add(e.innerText || e.textContent || '');
            });

            (document.body?.innerText || '').split(/\r?\n/).forEach(add);
            return result;")!;

            // Each returned string becomes one entry. One on-page value often appears several
            // times, because table cells, leaf elements and body text lines are all gathered, and
            // the phrase counts include these repeats.
            foreach (var item in results)
            {
                if (item is not null)
                    output.Add(item.ToString() ?? "");
            }

            // 3) Same for iframes, if the app uses them.
            var frames = driver.FindElements(By.CssSelector("iframe,frame"));

            // A frame that cannot be entered or read is skipped without a log entry, and
            // ParentFrame in finally restores the outer context for the frames after it and for
            // the caller.
            foreach (var frame in frames)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    driver.SwitchTo().Frame(frame);
                    CollectPageTexts(driver, output, token);
                }
                catch
                {
                }
                finally
                {
                    try { driver.SwitchTo().ParentFrame(); } catch { }
                }
            }
        }


        /// <summary>
        /// A login form counts as shown when a visible, enabled password input and a matching
        /// visible, enabled button both exist; any driver error counts as no form.
        /// </summary>
        private bool LoginFormVisible()
        {
            if (_driver is null) return false;

            try
            {
                var password = _driver.FindElements(By.CssSelector("input[type='password']")).Any(IsVisible);
                // translate lowercases A to Z, so the 'login' text match ignores case for ASCII
                // letters; any submit input or button also counts.
                var loginButton = _driver.FindElements(By.XPath(
                    "//button[contains(translate(normalize-space(.),'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'login')] | " +
                    "//input[@type='submit'] | //button[@type='submit']")).Any(IsVisible);

                return password && loginButton;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selectors are tried in order, and the first visible enabled match of the earliest
        /// selector that has one is returned, with any text input as the last fallback.
        /// </summary>
        private IWebElement? FindUsernameInput()
        {
            if (_driver is null) return null;

            string[] selectors =
            {
                "input[name='username']", "input[name='user']", "input[id='username']", "input[id='user']",
                "input[type='email']", "input[type='text']"
            };

            foreach (var selector in selectors)
            {
                var element = _driver.FindElements(By.CssSelector(selector)).FirstOrDefault(IsVisible);
                if (element is not null) return element;
            }

            return null;
        }

        private IWebElement? FindPasswordInput()
        {
            return _driver?.FindElements(By.CssSelector("input[type='password']")).FirstOrDefault(IsVisible);
        }

        /// <summary>
        /// Uses the same XPath and visibility test as LoginFormVisible, so the button that made the
        /// form count as visible is the kind found here.
        /// </summary>
        private IWebElement? FindLoginButton()
        {
            if (_driver is null) return null;

            return _driver.FindElements(By.XPath(
                    "//button[contains(translate(normalize-space(.),'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'login')] | " +
                    "//input[@type='submit'] | //button[@type='submit']"))
                .FirstOrDefault(IsVisible);
        }

        /// <summary>
        /// Both Displayed and Enabled are required; a stale or removed element gives false instead
        /// of throwing.
        /// </summary>
        private static bool IsVisible(IWebElement element)
        {
            try { return element.Displayed && element.Enabled; }
            catch { return false; }
        }

        /// <summary>
        /// Polls document.readyState until it is 'complete' or time runs out; script errors during
        /// navigation count as not ready, and the bool result is discarded.
        /// </summary>
        private async Task WaitForDocumentReady(CancellationToken token, int seconds)
        {
            await WaitUntil(() =>
            {
                try
                {
                    if (_driver is not IJavaScriptExecutor js) return false;
                    return string.Equals(js.ExecuteScript("return document.readyState")?.ToString(), "complete", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }, token, seconds);
        }

        /// <summary>
        /// Polls every 250 ms until the deadline and then checks once more, so a condition that
        /// turns true right at the deadline still returns true; cancellation throws
        /// OperationCanceledException.
        /// </summary>
        private static async Task<bool> WaitUntil(Func<bool> condition, CancellationToken token, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);

            while (DateTime.UtcNow < end)
            {
                token.ThrowIfCancellationRequested();

                if (condition())
                    return true;

                await Task.Delay(250, token);
            }

            return condition();
        }

        private static string NormalizeUrl(string value)
        {
            value = value.Trim();
            if (File.Exists(value))
                return new Uri(Path.GetFullPath(value)).AbsoluteUri;
            if (!value.Contains("://"))
                return "https://" + value;
            return value;
        }

        private static bool UrlsEquivalent(string current, string expected)
        {
            string Clean(string url) => url.Trim().TrimEnd('/').ToLowerInvariant();
            return Clean(current) == Clean(expected);
        }

        /// <summary>
        /// Replaces non-breaking spaces, trims and collapses whitespace runs to one space, the same
        /// cleaning the page script does, so phrases and page texts compare alike.
        /// </summary>
        private static string Normalize(string value)
        {
            value = value.Replace('\u00A0', ' ').Trim();
            return Regex.Replace(value, @"\s+", " ");
        }

        private void WriteLog(string message)
        {
            Log?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        /// <summary>
        /// Disposing stops any active run through Stop, which also writes a Stopped log entry.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
