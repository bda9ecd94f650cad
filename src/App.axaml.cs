/*
 * Starts the desktop program once the UI framework is ready and registers every service it uses.
 * Startup reads appsettings.json, points Serilog at daily log files, builds the DI container
 * through ConfigureServices and keeps it in a private field that the static Services property
 * exposes. The resolved services then clear expired history cache files, route UI-thread
 * exceptions to the error handler, start background workers, analytics and theming, and hand the
 * desktop lifetime to the session coordinator. Services resolved before the container is built
 * throw.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.ViewModels;
using Serilog;

namespace ZenveVan.Mac;

public class App : Application
{
  /// <summary>
  /// Set only in OnFrameworkInitializationCompleted, so it stays null until Avalonia finishes its
  /// own setup.
  /// </summary>
  private ServiceProvider? _services;

  /// <summary>
  /// Throws when read before the container is built, or if Current is not this App type.
  /// </summary>
  public static IServiceProvider Services =>
    ((App)Current!)._services ?? throw new InvalidOperationException("DI not initialized");

  public override void Initialize() => AvaloniaXamlLoader.Load(this);

  public override void OnFrameworkInitializationCompleted()
  {
    // The file is required, so a missing appsettings.json in the output folder throws at startup;
    // values are read once and not reloaded.
    IConfigurationRoot configuration = new ConfigurationBuilder()
      .SetBasePath(AppContext.BaseDirectory)
      .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
      .Build();

    string logDir = Path.Combine(ZENVEVAN.Infrastructure.Services.AppDataPaths.Root, "logs");
    // Creates the logs folder if it is missing, so the file sink can write at once.
    Directory.CreateDirectory(logDir);

    // The rolling sink adds the day to the name, giving files such as mac-yyyyMMdd.log, and
    // deletes all but the newest 14.
    Log.Logger = new LoggerConfiguration()
      .MinimumLevel.Information()
      .WriteTo.File(
        Path.Combine(logDir, "mac-.log"),
        rollingInterval: Serilog.RollingInterval.Day,
        retainedFileCountLimit: 14,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
      .CreateLogger();

    var services = new ServiceCollection();
    ConfigureServices(services, configuration);

    // Built before any GetRequiredService call below, since each of them reads this field.
    _services = services.BuildServiceProvider();

    _services.GetRequiredService<IHistoryLocalCacheCleanup>().CleanupExpiredFiles();

    // A command that fails on the UI thread, such as a link with no system opener, is logged and
    // told to the user instead of ending the program.
    Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
    {
      // Marking the exception handled keeps the dispatcher from rethrowing it after the handler
      // reports it.
      _services.GetRequiredService<IErrorHandler>().Handle(e.Exception);
      e.Handled = true;
    };

    _services.GetRequiredService<ZENVEVAN.Infrastructure.Moderation.SuggestionSyncBackgroundWorker>().Start();
    _services.GetRequiredService<ZENVEVAN.Infrastructure.Services.ModeratorGrantNotificationWorker>().Start();
    _services.GetRequiredService<ZENVEVAN.Infrastructure.Services.ModeratorReplyNotificationWorker>().Start();

    // The returned task is discarded, so startup goes on without waiting for the analytics calls.
    _ = ZENVEVAN.Infrastructure.Services.StartupAnalyticsBootstrap.TrackStartupEventsAsync(
      _services.GetRequiredService<IProductAnalyticsTracker>(),
      "avalonia");

    _services.GetRequiredService<MacThemeService>().StartAsync();

    // Only the classic desktop lifetime gets a session coordinator; under any other lifetime no
    // session is attached or started.
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      var session = _services.GetRequiredService<MacSessionCoordinator>();
      session.Attach(desktop);
      session.StartAsync();
    }

    base.OnFrameworkInitializationCompleted();
  }

  /// <summary>
  /// Registers every service and view model of the program; the tests build their container here too.
  /// </summary>
  public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
  {
    // dispose: true makes the logging factory dispose Serilog's static logger when the provider is
    // disposed.
    services.AddLogging(b => b.AddSerilog(dispose: true));
    services.AddSingleton<IConfiguration>(configuration);

    // Each options object is bound once here and registered as a singleton; a missing section
    // leaves that object's default values.
    var ballot = new BallotSystemOptions();
    configuration.GetSection("BallotSystem").Bind(ballot);

    var tokenPricing = new TokenPricingOptions();
    configuration.GetSection("TokenPricing").Bind(tokenPricing);

    var fileLimits = new FileLimits();
    configuration.GetSection("FileLimits").Bind(fileLimits);

    var macClient = new MacClientOptions();
    configuration.GetSection("MacClient").Bind(macClient);
    var updates = new UpdatesOptions();
    configuration.GetSection("Updates").Bind(updates);
    var uiTheme = new UiThemeOptions();
    configuration.GetSection("UiTheme").Bind(uiTheme);

    var assistantOpt = new AssistantOptions();
    configuration.GetSection("Assistant").Bind(assistantOpt);
    services.AddSingleton(ballot);
    services.AddSingleton(macClient);
    services.AddSingleton(updates);
    services.AddSingleton(uiTheme);
    services.AddSingleton(assistantOpt);
    services.AddSingleton<AssistantNavigationState>();
    services.AddSingleton(tokenPricing);
    services.AddSingleton(fileLimits);

    services.AddHttpClient();
    // When a single service is resolved, the last registration wins, so the Mac services below
    // replace any matching ones this call adds.
    services.AddInfrastructure(configuration);

    services.AddSingleton<IDialogService, MacDialogService>();
    services.AddSingleton<IMessageBoxService, MacMessageBoxService>();
    services.AddSingleton<IUserNotificationService, MacUserNotificationService>();
    services.AddSingleton<IErrorHandler, MacErrorHandler>();
    services.AddSingleton<IBallotUiService, MacBallotUiService>();
    services.AddSingleton<ISubscriptionStateService, MacSubscriptionStateService>();
    services.AddSingleton<IAssistantSubscriptionUiAccess, MacAssistantSubscriptionUiAccessService>();
    services.AddSingleton<ISubscriptionUiService, MacSubscriptionUiService>();
    // Singletons here are shared for the whole run, so SubscriptionViewModel and BallotViewModel
    // keep one state, while the transient view models are built anew on each resolve.
    services.AddSingleton<SubscriptionViewModel>();
    services.AddSingleton<IPreviewUiService, MacPreviewUiService>();
    services.AddSingleton<MacThemeService>();
    services.AddTransient<LegalConsentViewModel>();
    services.AddSingleton<MacLegalConsentLauncher>();
    services.AddSingleton<IAutoUpdateService, MacSparkleUpdateService>();
    services.AddSingleton<MacSessionCoordinator>();

    services.AddTransient<AuthViewModel>();
    services.AddTransient<HomeViewModel>();
    services.AddTransient<AssistantPlaceholderViewModel>();
    services.AddTransient<AssistantHistoryViewModel>();
    services.AddTransient<HistoryHubViewModel>();
    services.AddTransient<MainShellViewModel>();
    services.AddTransient<GenerationViewModel>();
    services.AddTransient<FileManagementViewModel>();
    services.AddSingleton<BallotViewModel>();
    services.AddTransient<HistoryViewModel>();
    services.AddTransient<DictionariesViewModel>();
    services.AddTransient<ModerationViewModel>();
    services.AddTransient<SettingsViewModel>();
    services.AddTransient<DocumentAnalysisViewModel>();
    services.AddTransient<DefensePrepViewModel>();
    services.AddTransient<PracticeWizardViewModel>();
    services.AddTransient<ResumeViewModel>();
    services.AddTransient<InterviewViewModel>();
    services.AddTransient<ExamHubViewModel>();
    services.AddTransient<PresentationWizardViewModel>();
    services.AddTransient<KnowledgeBaseViewModel>();
    services.AddTransient<MentorChatViewModel>();
    services.AddTransient<OnboardingViewModel>();
    services.AddTransient<CampaignChoiceViewModel>();
  }
}
