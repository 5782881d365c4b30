/*
 * Hosts the main shell: one cached instance of each page view, a sidebar whose click handlers swap
 * them into MainContentFrame, a live clock and a theme toggle. Each Navigate method reloads its
 * view's data before showing it, so a view keeps its object state while its data is refreshed on
 * every visit. The dashboard can also ask for navigation through its RequestNavigate event, which
 * this window maps to sidebar selections and, for some targets, to an opened entry modal on the
 * transactions view.
 */
using System;
using System.Windows;
using PersonalFinanceManager.Services;
using PersonalFinanceManager.Views;

namespace PersonalFinanceManager;

public partial class MainWindow : Window
{
    // Cached singleton views — created once, reused for the entire session
    private readonly DashboardView _dashboardView = new();
    private readonly AccountsView _accountsView = new();
    private readonly AccountStatementView _accountStatementView = new();
    private readonly CategoryStatsView _categoryStatsView = new();
    private readonly TransactionsView _transactionsView = new();
    private readonly DebtsView _debtsView = new();
    private readonly GoldView _goldView = new();
    private readonly CategoriesView _categoriesView = new();
    private readonly BudgetsView _budgetsView = new();
    private readonly RecurringView _recurringView = new();
    private readonly CurrenciesView _currenciesView = new();
    private readonly BackupView _backupView = new();

    /// <summary>
    /// DispatcherTimer raises Tick on the thread that created it, here the UI thread, so the
    /// handler can write to TxtLiveDateTime directly without marshalling.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer = new();

    public MainWindow()
    {
        InitializeComponent();

        // Subscribe to Dashboard activity navigation
        _dashboardView.RequestNavigate += OnDashboardRequestNavigate;

        // Start live clock timer (ticks every second)
        _clockTimer.Interval = System.TimeSpan.FromSeconds(1);
        // Uses a 12-hour clock with the AM/PM designator; month name and designator follow the
        // current culture.
        _clockTimer.Tick += (s, e) => TxtLiveDateTime.Text = System.DateTime.Now.ToString("dd MMMM yyyy - hh:mm:ss tt");
        _clockTimer.Start();

        // Keep the theme button label in sync
        UpdateThemeButtonLabel();

        // The dashboard's data is loaded here once at startup, after the event subscription, so
        // dashboard shortcuts work from the first screen.
        NavigateToDashboard();
    }

    /// <summary>
    /// Chooses between two fixed labels by reading ThemeManager.IsDarkMode, so it must run once at
    /// startup and again after every theme change.
    /// </summary>
    private void UpdateThemeButtonLabel()
    {
        BtnToggleTheme.Content = ThemeManager.IsDarkMode
            ? "☀️ الوضع النهاري"
            : "🌙 الوضع المظلم";
    }

    private void BtnToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // The toggle must happen before relabelling, or the label would reflect the previous mode.
        ThemeManager.ToggleTheme();
        UpdateThemeButtonLabel();
    }

    /// <summary>
    /// Maps the dashboard's string targets to pages; any target not listed here is silently
    /// ignored.
    /// </summary>
    private void OnDashboardRequestNavigate(object sender, string target)
    {
        if (target == "Accounts")
        {
            // Setting IsChecked in code does not raise the button's Click event, so the sidebar
            // highlight and the actual navigation are set separately.
            NavAccounts.IsChecked = true;
            NavigateToAccounts();
        }
        else if (target == "Transactions")
        {
            NavTransactions.IsChecked = true;
            NavigateToTransactions();
        }
        else if (target == "Transactions_Income")
        {
            NavTransactions.IsChecked = true;
            NavigateToTransactions();
            // The modal is opened only after the view has reloaded its data and been placed in the
            // frame, so it appears over the transactions page.
            _transactionsView.OpenAddTransactionModal("Income");
        }
        else if (target == "Transactions_Expense")
        {
            NavTransactions.IsChecked = true;
            NavigateToTransactions();
            _transactionsView.OpenAddTransactionModal("Expense");
        }
        else if (target == "Transactions_Transfer")
        {
            NavTransactions.IsChecked = true;
            NavigateToTransactions();
            _transactionsView.OpenTransferModal();
        }
    }

    /// <summary>
    /// Every Navigate method follows the same order: reload the cached view's data, then make it
    /// the frame's content.
    /// </summary>
    private void NavigateToDashboard()
    {
        _dashboardView.LoadDashboardData();
        MainContentFrame.Content = _dashboardView;
    }

    private void NavigateToAccounts()
    {
        _accountsView.LoadAccountsData();
        MainContentFrame.Content = _accountsView;
    }

    private void NavigateToAccountStatement()
    {
        _accountStatementView.LoadAccountStatementView();
        MainContentFrame.Content = _accountStatementView;
    }

    private void NavigateToCategoryStats()
    {
        _categoryStatsView.LoadCategoryStatsView();
        MainContentFrame.Content = _categoryStatsView;
    }

    private void NavigateToTransactions()
    {
        _transactionsView.LoadTransactionsData();
        MainContentFrame.Content = _transactionsView;
    }

    private void NavigateToDebts()
    {
        _debtsView.LoadDebtsData();
        MainContentFrame.Content = _debtsView;
    }

    private void NavigateToGold()
    {
        _goldView.LoadGoldData();
        MainContentFrame.Content = _goldView;
    }

    private void NavigateToCategories()
    {
        _categoriesView.LoadCategoriesData();
        MainContentFrame.Content = _categoriesView;
    }

    private void NavigateToBudgets()
    {
        _budgetsView.LoadBudgetsData();
        MainContentFrame.Content = _budgetsView;
    }

    private void NavigateToRecurring()
    {
        _recurringView.LoadRecurringData();
        MainContentFrame.Content = _recurringView;
    }

    private void NavigateToCurrencies()
    {
        _currenciesView.LoadCurrenciesData();
        MainContentFrame.Content = _currenciesView;
    }

    private void NavigateToBackup()
    {
        // The backup view has no load call; it is shown as it was left.
        MainContentFrame.Content = _backupView;
    }

    // ── Click Handlers for Sidebar Navigation ───────────────────────

    private void NavDashboard_Click(object sender, RoutedEventArgs e) => NavigateToDashboard();
    /// <summary>
    /// Each handler just calls its Navigate method, so clicking the already selected page reloads
    /// its data.
    /// </summary>
    private void NavAccounts_Click(object sender, RoutedEventArgs e) => NavigateToAccounts();
    private void NavAccountStatement_Click(object sender, RoutedEventArgs e) => NavigateToAccountStatement();
    private void NavCategoryStats_Click(object sender, RoutedEventArgs e) => NavigateToCategoryStats();
    private void NavTransactions_Click(object sender, RoutedEventArgs e) => NavigateToTransactions();
    private void NavDebts_Click(object sender, RoutedEventArgs e) => NavigateToDebts();
    private void NavGold_Click(object sender, RoutedEventArgs e) => NavigateToGold();
    private void NavCategories_Click(object sender, RoutedEventArgs e) => NavigateToCategories();
    private void NavBudgets_Click(object sender, RoutedEventArgs e) => NavigateToBudgets();
    private void NavRecurring_Click(object sender, RoutedEventArgs e) => NavigateToRecurring();
    private void NavCurrencies_Click(object sender, RoutedEventArgs e) => NavigateToCurrencies();
    private void NavBackup_Click(object sender, RoutedEventArgs e) => NavigateToBackup();
}
