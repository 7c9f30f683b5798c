/*
 * Runs the licence flow in one window: it awaits the licence client, asks the server for the
 * device's status, and routes the answer to one of seven stacked pages. RouteAsync is the hub. The
 * startup check, a verified e-mail code and an activated key all reach it as a LicenseCheckResult.
 * It then grants use, asks for an e-mail, shows a problem, or lands on the activate page. That
 * page loads plans and any pending order, which leads to the order form and the bank-transfer
 * page. Buttons that talk to the server run through BusyAsync, and a language change re-applies
 * texts in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop;

/// <summary>
/// The whole license UI lives here and swaps pages in place.
/// Two uses:
/// <list type="bullet">
///   <item><c>gate</c> — it runs while the app stays closed. Whatever happens, you either get through or you get out.</item>
///   <item>not gated — opened from the Licence menu. Shows what's going on and what you can buy.</item>
/// </list>
/// </summary>
public partial class LicenseWindow : Window
{
    /// <summary>
    /// The client arrives as a task so the window can open before the client exists; CheckAsync
    /// awaits it once and stores the result in _clientValue.
    /// </summary>
    private readonly Task<LicenseClientService> _clientTask;
    private LicenseClientService? _clientValue;

    /// <summary>
    /// Shorthand that assumes CheckAsync has already stored the awaited client, so it is read only
    /// after a successful await.
    /// </summary>
    private LicenseClientService _client => _clientValue!;

    /// <summary>
    /// True when the window stands between launch and the app: success sets DialogResult true and
    /// exit sets it false; otherwise the same buttons close the window or stay on the activate
    /// page.
    /// </summary>
    private readonly bool _gate;

    /// <summary>The license that was let through (only meaningful with <c>gate</c>).</summary>
    public LicenseInfo? Allowed { get; private set; }

    /// <summary>
    /// Last licence state from the server; the page renderers read it, so it must be set before
    /// ShowActivateAsync or ShowStarted run.
    /// </summary>
    private LicenseInfo? _info;
    /// <summary>
    /// Order shown on the done page; ShowActivateAsync keeps it only while the server reports it
    /// pending.
    /// </summary>
    private LicenseOrder? _order;
    private IReadOnlyList<LicensePlan> _plans = Array.Empty<LicensePlan>();
    /// <summary>
    /// When true, the Loaded check is skipped and ShowActivateAsync stops before calling the
    /// server, leaving the buy card in its loading text.
    /// </summary>
    private bool _snapshot;

    /// <summary>
    /// Wraps an already-built client in a completed task so both constructors share one path.
    /// </summary>
    public LicenseWindow(LicenseClientService client, bool gate)
        : this(Task.FromResult(client), gate)
    {
    }

    public LicenseWindow(Task<LicenseClientService> client, bool gate)
    {
        InitializeComponent();
        _clientTask = client;
        _gate = gate;

        // The logo follows the current theme: the dark theme gets logo.png, any other theme
        // logo_light.png.
        ImgLogo.Source = new BitmapImage(new Uri(
            $"pack://application:,,,/Assets/{(ThemeManager.CurrentTheme == "dark" ? "logo.png" : "logo_light.png")}"));

        // Managing a running app is a dialog over it. On the gate there is nothing behind it.
        if (!gate)
        {
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Preselects the entry whose Tag matches the current language; setting SelectedIndex
        // raises SelectionChanged, which the handler ignores until _languageReady is set below.
        for (var i = 0; i < CmbLicenseLanguage.Items.Count; i++)
        {
            if ((CmbLicenseLanguage.Items[i] as ComboBoxItem)?.Tag as string == I18nService.CurrentLanguage)
            {
                CmbLicenseLanguage.SelectedIndex = i;
            }
        }

        _languageReady = true;
        ApplyTexts();

        // The server check waits for Loaded so the checking page is already on screen; the reason
        // tells the server whether this is a launch or a manage visit.
        Loaded += async (_, _) =>
        {
            if (!_snapshot)
            {
                await CheckAsync(gate ? "startup" : "manage");
            }
        };
    }

    /// <summary>
    /// Every key is looked up under the licensing. prefix, e.g. T("btn_retry") reads
    /// licensing.btn_retry; p fills the placeholders.
    /// </summary>
    private static string T(string key, Dictionary<string, string>? p = null) => I18nService.T($"licensing.{key}", p);

    // ---------------------------------------------------------------------
    // Texts
    // ---------------------------------------------------------------------

    private void ApplyTexts()
    {
        // Sets the fixed labels and buttons; texts that depend on state are written by the Show
        // methods, which is why a language change also re-renders the current page.
        TxtCheckingTitle.Text = T("checking_title");
        TxtCheckingBody.Text = T("checking_body");

        BtnProblemRetry.Content = T("btn_retry");
        // Exit buttons read as exit on the gate and close elsewhere, matching what BtnExit_Click
        // does.
        BtnProblemExit.Content = _gate ? T("btn_exit") : T("btn_close");
        TxtEmailTitle.Text = T("email_title");
        TxtEmailBody.Text = T("email_body");
        LblEmailAddress.Text = T("email_label");
        BtnSendCode.Content = T("btn_send_code");
        LblEmailCode.Text = T("code_label");
        BtnVerifyCode.Content = T("btn_verify");
        BtnEmailExit.Content = _gate ? T("btn_exit") : T("btn_close");

        LblLicenseKey.Text = T("key_label");
        BtnActivateKey.Content = T("btn_activate");
        TxtBuyTitle.Text = T("buy_title");
        BtnBuy.Content = T("btn_buy");
        BtnShowOrder.Content = T("btn_show_order");
        BtnCheckAgain.Content = T("btn_check_again");
        BtnActivateClose.Content = _gate ? T("btn_exit") : T("btn_close");

        TxtOrderTitle.Text = T("order_title");
        TxtOrderBody.Text = T("order_body");
        LblPlan.Text = T("plan_label");
        LblCustomerName.Text = T("name_label");
        LblOrderEmail.Text = T("order_email_label");
        LblCompany.Text = T("company_label");
        LblTaxOffice.Text = T("tax_office_label");
        LblTaxNumber.Text = T("tax_number_label");
        LblAddress.Text = T("address_label");
        LblPhone.Text = T("phone_label");
        BtnCreateOrder.Content = T("btn_create_order");
        BtnOrderBack.Content = T("btn_back");

        TxtDoneTitle.Text = T("done_title");
        LblDoneCode.Text = T("done_code");
        LblDoneAmount.Text = T("done_amount");
        LblDoneBank.Text = T("done_bank");
        LblDoneHolder.Text = T("done_holder");
        // IBAN stays a fixed label, not a translation key.
        LblDoneIban.Text = "IBAN";
        BtnCopyCode.Content = T("btn_copy");
        BtnCopyIban.Content = T("btn_copy");
        BtnDoneCheck.Content = T("btn_check_again");
        BtnDoneBack.Content = T("btn_back");
        LblNotifyTitle.Text = T("notify_title");
        LblNotifyNote.Text = T("notify_note_label");
        BtnNotifyPaid.Content = T("btn_notify_paid");

        TxtPrivacy.Text = T("privacy");
        BtnHaveKey.Content = T("btn_have_key");
        BtnOpenProgram.Content = _gate ? T("btn_open_program") : T("btn_close");
    }

    /// <summary>
    /// Guards the selection handler against firing during construction, before the texts have been
    /// applied.
    /// </summary>
    private bool _languageReady;

    private void CmbLicenseLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern also rejects items without a string Tag, so such an entry changes nothing.
        if (!_languageReady || CmbLicenseLanguage.SelectedItem is not ComboBoxItem { Tag: string language })
        {
            return;
        }

        I18nService.SetLanguage(language);

        // Chose it here, nothing committed yet. If they close the window without buying a
        // licence the app starts in this language anyway.
        App.LanguageChosenAtStart = language;
        ApplyTexts();

        // Re-draw whatever page is showing with the new words. Status lines that were set
        // while the old language was active are not re-translated — they are short-lived.
        if (_page == PageProblem)
        {
            // Rebuilds the problem page from _problemKind, which ShowProblem stored.
            ShowProblem(_problemKind);
        }
        else if (_page == PageEmail)
        {
            // ShowEmailPage is reused to redraw the welcome or plain variant, and the typed
            // address is saved and restored around it; a missing trial length falls back to 10.
            var keep = TxtEmailAddress.Text;
            ShowEmailPage(_emailWelcome, _info?.TrialDays ?? 10);
            TxtEmailAddress.Text = keep;
        }
        else if (_page == PageActivate && _info != null)
        {
            // Discarded task: redrawing the activate page also queries the order status from the
            // server again.
            _ = ShowActivateAsync();
        }
        else if (_page == PageStarted && _info != null)
        {
            ShowStarted();
        }
        else if (_page == PageOrderForm)
        {
            // Rebuilding the order form re-creates the plan buttons with translated names; it also
            // re-checks the first plan, so an earlier plan choice is reset.
            BtnBuy_Click(this, new RoutedEventArgs());
        }
        else if (_page == PageOrderDone && _order != null)
        {
            ShowOrderDone();
        }
    }

    /// <summary>
    /// Kind of the last problem shown, used to redraw it; starts as no_connection.
    /// </summary>
    private string _problemKind = "no_connection";

    // ---------------------------------------------------------------------
    // Pages
    // ---------------------------------------------------------------------

    private FrameworkElement? _page;

    /// <summary>
    /// Pages sit stacked in the XAML; exactly one of the seven listed is visible, and _page records
    /// it for the language handler.
    /// </summary>
    private void Show(FrameworkElement page)
    {
        _page = page;

        foreach (UIElement child in new UIElement[] { PageChecking, PageProblem, PageStarted, PageEmail, PageActivate, PageOrderForm, PageOrderDone })
        {
            child.Visibility = ReferenceEquals(child, page) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Disables the whole window while work runs so nothing can be clicked twice, and the finally
    /// block re-enables it even when work throws. ConfigureAwait(true) keeps the continuation on
    /// the UI thread that owns the controls.
    /// </summary>
    private async Task BusyAsync(Func<Task> work)
    {
        IsEnabled = false;
        try
        {
            await work().ConfigureAwait(true);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>Ask the server and put the user on the right page.</summary>
    private async Task CheckAsync(string reason)
    {
        // The checking page goes up first so the user sees progress while the client and the
        // server are awaited.
        Show(PageChecking);

        // Only the first call awaits the client task; later retries reuse the stored client.
        if (_clientValue == null)
        {
            try
            {
                _clientValue = await _clientTask.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("The device key could not be made", ex);
                // A failed client task ends on the device_key problem page, with the exception
                // type name passed along as the error.
                ShowProblem("device_key", ex.GetType().Name);
                return;
            }
        }

        // RouteAsync turns the result into a page; an outcome that is not OK becomes a problem
        // page.
        var result = await _client.CheckAsync(reason).ConfigureAwait(true);
        await RouteAsync(result).ConfigureAwait(true);
    }

    /// <summary>
    /// justStarted is true only after an e-mail code was just verified, so a usable trial lands on
    /// the started page instead of opening straight away.
    /// </summary>
    private async Task RouteAsync(LicenseCheckResult result, bool justStarted = false)
    {
        if (!result.IsOk)
        {
            // Maps failure outcomes to problem kinds: BadAnswer to bad_answer, UpdateRequired to
            // update, and anything else to no_connection.
            ShowProblem(result.Outcome switch
            {
                LicenseCheckOutcome.BadAnswer => "bad_answer",
                LicenseCheckOutcome.UpdateRequired => "update",
                _ => "no_connection",
            }, result.Error);
            return;
        }

        _info = result.Info;
        // Case order matters: the justStarted trial case must come before the plain trial case. A
        // Trial or Active status that cannot be used falls through to default, the activate page.
        switch (_info!.Status)
        {
            case LicenseStatus.Trial when _info.CanUse && justStarted:
                // Allowed is set before the started page appears, so the gate's caller can read it
                // once Open program sets DialogResult.
                Allowed = _info;
                ShowStarted();
                return;

            case LicenseStatus.Trial when _info.CanUse:
            case LicenseStatus.Active when _info.CanUse:
                Allowed = _info;

                // Gate: the app opens. Otherwise: this was a "let me have the key" visit,
                // not a launch — don't surprise anyone with the app appearing — show the
                // active licence page instead.
                if (_gate)
                {
                    // Setting DialogResult closes the dialog and hands true back to the code that
                    // showed it.
                    DialogResult = true;
                }
                else
                {
                    await ShowActivateAsync();
                }

                return;

            case LicenseStatus.Banned:
                ShowProblem("banned");
                return;
            case LicenseStatus.TrialReady:
                // TrialReady shows the welcome variant with the start-trial button; NeedsEmail
                // shows the plain e-mail request.
                ShowEmailPage(true, _info.TrialDays);
                return;
            case LicenseStatus.NeedsEmail:
                ShowEmailPage(false, _info.TrialDays);
                return;
            default:
                await ShowActivateAsync();
                return;
        }
    }

    private void ShowProblem(string kind, string? error = null)
    {
        _problemKind = kind;
        // Placeholders fall back when no status is known yet, e.g. device number 0.
        var support = _info?.SupportEmail ?? "support@scoreboard.example";
        var pars = new Dictionary<string, string> { ["support"] = support, ["no"] = (_info?.DeviceNo ?? 0).ToString() };

        // Keys are built from the kind: kind update reads problem_update_title and
        // problem_update_body.
        TxtProblemTitle.Text = T($"problem_{kind}_title");
        TxtProblemBody.Text = T($"problem_{kind}_body", pars);

        // Only a banned device shows its device number; an empty detail collapses the line.
        TxtProblemDetail.Text = kind == "banned" ? T("device_no", pars) : "";
        TxtProblemDetail.Visibility = TxtProblemDetail.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        AppLog.Warn($"License check failed: {kind}");

        // "License not valid" is not something trying once more will fix.
        BtnProblemRetry.Visibility = kind == "banned" ? Visibility.Collapsed : Visibility.Visible;
        Show(PageProblem);
    }

    private async Task ShowActivateAsync()
    {
        // Assumes _info is already set; a missing expiry or key is shown as a dash, and the date
        // uses the local short date format.
        var info = _info!;
        var pars = new Dictionary<string, string>
        {
            ["days"] = info.DaysLeft.ToString(),
            ["trial_days"] = info.TrialDays.ToString(),
            ["date"] = info.ExpiresAtUtc?.ToLocalTime().ToString("d") ?? "-",
            ["plan"]= PlanName(info.Plan),
            ["key"] = info.LicenseKey ?? "-",
            ["support"] = info.SupportEmail,
        };
        // Picks the state_ key pair: Active gives state_active_title and state_active_body, and
        // any status not listed uses the expired texts.
        var stateKey = info.Status switch
        {
            LicenseStatus.Trial => "trial",
            LicenseStatus.Active => "active",
            LicenseStatus.LicenseExpired => "license_expired",
            LicenseStatus.Suspended => "suspended",
            LicenseStatus.NoTrial => "no_trial",
            LicenseStatus.TrialReady => "trial_ready",
            _ => "expired",
        };

        TxtActivateTitle.Text = T($"state_{stateKey}_title", pars);
        TxtActivateBody.Text = T($"state_{stateKey}_body", pars);
        // Green title when the licence can be used, red otherwise.
        TxtActivateTitle.Foreground = (Brush)FindResource(info.CanUse ? "AccentEmeraldBrush" : "AccentRoseBrush");
        TxtKeyStatus.Text = "";

        Show(PageActivate);

        // The buy card is always shown; only its text and buttons depend on the server's answer.
        CardBuy.Visibility = Visibility.Visible;
        // The buy card starts in a loading state with its buttons hidden and is filled in once the
        // server answers.
        TxtBuyBody.Text = T("buy_loading");
        BtnBuy.Visibility = Visibility.Collapsed;
        TxtPendingOrder.Visibility = Visibility.Collapsed;
        BtnShowOrder.Visibility = Visibility.Collapsed;

        if (_snapshot)
        {
            return;
        }

        // Plans are stored for the order form. An order is kept only while its status is pending,
        // so any other order hides the pending notice.
        var status = await _client.GetOrderStatusAsync().ConfigureAwait(true);
        _plans = status.Plans;
        _order = status.Order?.Status == "pending" ? status.Order : null;

        // Three outcomes: the call failed, sales are closed and the buy button stays hidden, or
        // sales are open and the buy button is shown.
        if (!status.Ok)
        {
            TxtBuyBody.Text = T("buy_unavailable");
        }
        else if (!status.SalesOpen)
        {
            TxtBuyBody.Text = T("buy_closed", pars);
        }
        else
        {
            TxtBuyBody.Text = T("buy_body");
            BtnBuy.Visibility = Visibility.Visible;
        }

        if (_order != null)
        {
            // The notice carries the order code and changes wording once a payment notification
            // was sent.
            TxtPendingOrder.Text = T(_order.NotifiedAtUtc == null ? "pending_order" : "pending_order_notified",
                new Dictionary<string, string> { ["code"] = _order.OrderCode });
            TxtPendingOrder.Visibility = Visibility.Visible;
            BtnShowOrder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Translated plan name with the currency suffix dropped; the plan id itself when
    /// there is no translation for it.
    /// </summary>
    private static string PlanName(string plan)
    {
        // Strips one trailing currency suffix, case-insensitively: yearly_EUR becomes yearly and
        // reads licensing.plan_yearly.
        var key = Regex.Replace(plan, "_(usd|eur|try|gbp)$", "", RegexOptions.IgnoreCase);
        var translated = I18nService.T($"licensing.plan_{key}");
        // A lookup that returns its own key is treated as untranslated, and the full plan id is
        // shown instead.
        return translated == $"licensing.plan_{key}" ? plan : translated;
    }

    // ---------------------------------------------------------------------
    // Buttons
    // ---------------------------------------------------------------------

    private void BtnRetry_Click(object sender, RoutedEventArgs e) => BusyAsync(() => CheckAsync("retry"));

    /// <summary>
    /// On the gate, the app must not start.
    /// Elsewhere this is a dialog over a running app and closes, nothing more.
    /// </summary>
    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult false closes the gate and reports that the app must not start.
        if (_gate)
        {
            DialogResult = false;
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Remembers which e-mail variant is shown so a language change can redraw the same one.
    /// </summary>
    private bool _emailWelcome;

    private void ShowEmailPage(bool welcome, int trialDays)
    {
        _emailWelcome = welcome;
        // A trial length of zero or less is shown as 10 days.
        var pars = new Dictionary<string, string> { ["trial_days"] = (trialDays > 0 ? trialDays : 10).ToString() };
        TxtEmailTitle.Text = T(welcome ? "welcome_title" : "email_title");
        TxtEmailBody.Text = T(welcome ? "welcome_body" : "email_body", pars);
        BtnVerifyCode.Content = T(welcome ? "btn_start_trial" : "btn_verify");
        TxtEmailStatus.Text = "";
        Show(PageEmail);
        TxtEmailAddress.Focus();
    }

    /// <summary>
    /// Leaves the e-mail page for the activate page, which also loads the buy card from the server.
    /// </summary>
    private void BtnHaveKey_Click(object sender, RoutedEventArgs e) => BusyAsync(ShowActivateAsync);

    private void ShowStarted()
    {
        var info = _info!;
        var pars = new Dictionary<string, string>
        {
            ["days"] = info.DaysLeft.ToString(),
            ["date"] = info.ExpiresAtUtc?.ToLocalTime().ToString("d") ?? "-",
        };
        TxtStartedTitle.Text = T("started_title", pars);
        // The licence key line is appended after a blank line only when the server returned a key.
        TxtStartedBody.Text = T("started_body", pars) + (string.IsNullOrEmpty(info.LicenseKey)
            ? ""
            : "\n\n" + T("started_key", new Dictionary<string, string> { ["key"] = info.LicenseKey! }));
        Show(PageStarted);
    }

    private void BtnOpenProgram_Click(object sender, RoutedEventArgs e)
    {
        if (_gate)
        {
            // On the started page this is what lets the gate open; Allowed was already set by
            // RouteAsync.
            DialogResult = true;
        }
        else
        {
            // Not gated: the window was opened to manage the licence, so go to that page.
            _ = BusyAsync(ShowActivateAsync);
        }
    }

    // --- e-mail code -----------------------------------------------------

    private void BtnSendCode_Click(object sender, RoutedEventArgs e) => BusyAsync(async () =>
    {
        // Only a minimal local check: the trimmed text must contain an @ somewhere.
        var email = TxtEmailAddress.Text.Trim();
        if (!email.Contains('@'))
        {
            SetStatus(TxtEmailStatus, T("err_bad_email"), false);
            return;
        }

        var result = await _client.StartEmailVerificationAsync(email).ConfigureAwait(true);
        if (result.Ok)
        {
            // The code panel appears only after a successful send.
            PanelEmailCode.Visibility = Visibility.Visible;
            SetStatus(TxtEmailStatus, T("code_sent", new Dictionary<string, string> { ["email"] = email }), true);
            TxtEmailCode.Focus();
        }
        else
        {
            SetStatus(TxtEmailStatus, ErrorText(result.Error), false);
        }
    });

    private void BtnVerifyCode_Click(object sender, RoutedEventArgs e) => BusyAsync(async () =>
    {
        // The code is sent as typed, without trimming.
        var result = await _client.VerifyEmailAsync(TxtEmailCode.Text).ConfigureAwait(true);
        if (result.Ok)
        {
            // The returned info is wrapped as an OK check and routed with justStarted, so a usable
            // trial shows the started page.
            await RouteAsync(new LicenseCheckResult(LicenseCheckOutcome.Ok, result.Info), justStarted: true).ConfigureAwait(true);
        }
        else
        {
            SetStatus(TxtEmailStatus, ErrorText(result.Error), false);
        }
    });

    // --- licence key -----------------------------------------------------

    private void BtnActivateKey_Click(object sender, RoutedEventArgs e) => BusyAsync(async () =>
    {
        var key = TxtLicenseKey.Text.Trim();
        // Keys shorter than 8 characters after trimming are rejected locally with the not-found
        // text, without a server call.
        if (key.Length < 8)
        {
            SetStatus(TxtKeyStatus, T("err_license_not_found"), false);
            return;
        }

        var result = await _client.AssociateLicenseAsync(key).ConfigureAwait(true);
        if (result.Ok)
        {
            // CanUse goes through RouteAsync's gate — see its comment.
            await RouteAsync(new LicenseCheckResult(LicenseCheckOutcome.Ok, result.Info)).ConfigureAwait(true);
        }
        else
        {
            SetStatus(TxtKeyStatus, ErrorText(result.Error), false);
        }
    });

    // --- order form ------------------------------------------------------

    private void BtnBuy_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilt on every call from _plans; radio buttons sharing a GroupName keep only one plan
        // checked.
        PanelPlans.Children.Clear();
        foreach (var plan in _plans)
        {
            var radio = new RadioButton
            {
                GroupName = "plan",
                Content = T("plan_line", new Dictionary<string, string>
                {
                    ["plan"] = PlanName(plan.Name),
                    ["amount"] = plan.Amount,
                    ["currency"] = plan.Currency,
                    ["days"] = plan.Days.ToString(),
                    ["pcs"] = plan.MaxDevices.ToString(),
                }),
                Tag = plan.Name,
                FontSize = 14,
                Margin = new Thickness(0, 3, 0, 3),
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
            };
            // Each button's Checked handler records its plan name. Checking the first button below
            // fires it, so a plan is selected by default.
            radio.Checked += (_, _) => _selectedPlan = plan.Name;
            PanelPlans.Children.Add(radio);
        }

        // With no plans, _selectedPlan keeps its previous value. That value is empty on a first
        // visit, which makes create order stop with err_bad_plan.
        if (PanelPlans.Children.Count > 0)
        {
            ((RadioButton)PanelPlans.Children[0]).IsChecked = true;
        }

        // Prefills the e-mail from the licence only when the field is empty, so typed input
        // survives a rebuild.
        if (string.IsNullOrWhiteSpace(TxtOrderEmail.Text) && _info?.CustomerEmail is { } email)
        {
            TxtOrderEmail.Text = email;
        }

        TxtOrderStatus.Text = "";
        Show(PageOrderForm);
        TxtCustomerName.Focus();
    }

    private string _selectedPlan = "";

    private void BtnCreateOrder_Click(object sender, RoutedEventArgs e) => BusyAsync(async () =>
    {
        // Checks run in order and stop at the first failure: plan, then a name of at least 3 and
        // an address of at least 10 characters after trimming, then e-mail.
        if (_selectedPlan == "")
        {
            TxtOrderStatus.Text = T("err_bad_plan");
            return;
        }
        if (TxtCustomerName.Text.Trim().Length < 3 || TxtAddress.Text.Trim().Length < 10)
        {
            TxtOrderStatus.Text = T("err_missing_billing");
            return;
        }

        if (!Regex.IsMatch(TxtOrderEmail.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            TxtOrderStatus.Text = T("err_bad_email");
            return;
        }

        // The request carries the fields as typed; trimming was used only for the checks above.
        var (ok, error, order) = await _client.CreateOrderAsync(new OrderRequest
        {
            Plan = _selectedPlan,
            Email = TxtOrderEmail.Text,
            CustomerName = TxtCustomerName.Text,
            Company = TxtCompany.Text,
            TaxOffice = TxtTaxOffice.Text,
            TaxNumber = TxtTaxNumber.Text,
            Address = TxtAddress.Text,
            Phone = TxtPhone.Text,
        }).ConfigureAwait(true);

        // A success that carries no order is shown as a failure too.
        if (!ok || order == null)
        {
            TxtOrderStatus.Text = ErrorText(error);
            return;
        }

        // Keeping the order lets the show-order button and the language handler reopen this page.
        _order = order;
        ShowOrderDone();
    });

    private void BtnShowOrder_Click(object sender, RoutedEventArgs e)
    {
        if (_order != null)
        {
            ShowOrderDone();
        }
    }

    private void ShowOrderDone()
    {
        // Assumes _order is set; its callers check it first or have just stored it.
        var order = _order!;
        TxtDoneBody.Text = T("done_body");
        TxtDoneCode.Text = order.OrderCode;
        TxtDoneAmount.Text = $"{order.Amount} {order.Currency}";
        TxtDoneBank.Text = order.BankName;
        // The IBAN split below uses ceiling division: a 22-character IBAN gives (22+3)/4 = 6
        // groups, the last starting at 20 with Math.Min(4, 2) = 2 characters.
        TxtDoneHolder.Text = order.AccountHolder;

        // IBAN written out in blocks of four, easier to read.
        TxtDoneIban.Text = string.Join(" ", Enumerable.Range(0, (order.Iban.Length + 3) / 4)
            .Select(i => order.Iban.Substring(i * 4, Math.Min(4, order.Iban.Length - i * 4))));

        // The note names the order code and the expiry date, with a dash when there is no expiry.
        TxtDoneNote.Text = T("done_note", new Dictionary<string, string>
        {
            ["code"] = order.OrderCode,
            ["date"] = order.ExpiresAtUtc?.ToLocalTime().ToString("d") ?? "-",
        });

        // An empty Swift hides both its label and its value.
        var hasSwift = order.Swift != "";
        LblDoneSwift.Visibility = TxtDoneSwift.Visibility = hasSwift ? Visibility.Visible : Visibility.Collapsed;
        TxtDoneSwift.Text = order.Swift;

        // The payment was already reported for this order: say so.
        if (order.NotifiedAtUtc != null)
        {
            SetStatus(TxtNotifyStatus, T("notify_done"), true);
        }
        else
        {
            TxtNotifyStatus.Text = "";
        }

        Show(PageOrderDone);
    }

    /// <summary>
    /// Returns to the activate page, which queries plans and order status again.
    /// </summary>
    private void BtnOrderBack_Click(object sender, RoutedEventArgs e) => _ = BusyAsync(ShowActivateAsync);

    private void BtnNotifyPaid_Click(object sender, RoutedEventArgs e) => BusyAsync(async () =>
    {
        // Nothing to notify when no order is loaded.
        if (_order == null)
        {
            return;
        }

        var (ok, error, confirmation) = await _client.NotifyPaymentAsync(_order.OrderCode, TxtNotifyNote.Text).ConfigureAwait(true);
        if (!ok)
        {
            SetStatus(TxtNotifyStatus, ErrorText(error), false);
            return;
        }

        // When the server returns the updated order it replaces _order, so a later visit to this
        // page shows the payment as notified.
        if (confirmation != null)
        {
            _order = confirmation;
        }

        SetStatus(TxtNotifyStatus, T("notify_done"), true);
    });

    /// <summary>
    /// The copy buttons use the current order; nothing is copied when there is none.
    /// </summary>
    private void BtnCopyCode_Click(object sender, RoutedEventArgs e) => Copy(_order?.OrderCode);
    private void BtnCopyIban_Click(object sender, RoutedEventArgs e) => Copy(_order?.Iban);

    private static void Copy(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Clipboard.SetText throws COMException when the clipboard cannot be opened; the copy is
        // then dropped without a message.
        try
        {
            Clipboard.SetText(text);
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Colours the status by outcome: the emerald brush for success, the rose brush for errors.
    /// </summary>
    private void SetStatus(TextBlock target, string? text, bool good)
    {
        target.Text = text ?? "";
        target.Foreground = (Brush)FindResource(good ? "AccentEmeraldBrush" : "AccentRoseBrush");
    }

    private static string ErrorText(string? code)
    {
        // Server error codes map to err_ keys: a code x reads licensing.err_x, and a null code
        // counts as no_connection.
        var key = $"licensing.err_{code ?? "no_connection"}";
        var translated = I18nService.T(key);
        // A lookup that returns its own key means no translation exists.
        if (translated != key)
        {
            return translated;
        }

        AppLog.Warn($"License action failed: {code}");
        // Unknown codes are logged and shown with the generic text. Its code placeholder is filled
        // empty, and any leftover " ()" is removed.
        return I18nService.T("licensing.err_generic", new Dictionary<string, string> { ["code"] = "" }).Replace(" ()", "");
    }
}
