/*
 * Builds the application's dependency-injection container with
 * Microsoft.Extensions.DependencyInjection. ConfigureServices creates a ServiceCollection and
 * registers the navigation singletons. It then hands the service-layer singletons to
 * AddApiServices and registers view models, windows and pages as transients before building the
 * provider. Singletons are created once, on first resolution, and shared by every consumer, while
 * each transient resolution yields a fresh object. Registration order does not affect resolution,
 * because constructor dependencies are looked up when a type is requested, not when it is added.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels;
using Ralvelia.ViewModels.AuthViewModels;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.ViewModels.DrawerViewModels;
using Ralvelia.Views;
using Ralvelia.Views.Auths;
using Ralvelia.Views.Pages;
using Ralvelia.Views.Pages.DrawerViews;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.DependencyInjection;

/// <summary>
/// Holds no state of its own. Each call to ConfigureServices produces an independent provider with
/// its own singletons, so two calls would give two separate NavigationService instances that do not
/// see each other's state.
/// </summary>
public static class ServiceProviderConfiguration
{
    /// <summary>
    /// Configures and returns the service provider for the application
    /// </summary>
    /// <returns>The configured IServiceProvider</returns>
    public static IServiceProvider ConfigureServices()
    {
        // The collection is local to this call; nothing is added to a shared or static collection.
        var services = new ServiceCollection();

        // Navigation Services
        services.AddSingleton<INavigationService, NavigationService>();
        // Registered only under its concrete type, so consumers must ask for
        // NaviPageServiceFactory itself; requesting an interface it implements would not find this
        // registration.
        services.AddSingleton<NaviPageServiceFactory>();

        // Adds the singleton services to this same collection; since resolution is deferred, the
        // view models registered below can still take them as constructor parameters. Calling
        // AddApiServices twice on one collection would add duplicate entries: a single resolve
        // returns the last registration, while an IEnumerable request returns both.
        AddApiServices(services);

        // ViewModels
        services.AddTransient<LoginVM>();
        // Transient lifetime means resolving, for example, LoginVM twice gives two instances with
        // separate state, while any singleton service injected into both is the same object.
        services.AddTransient<ExistingAccountVM>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<DonHangMoiPageVM>();
        services.AddTransient<DonHangTuongLaiPageVM>();
        services.AddTransient<LichSuPageVM>();
        services.AddTransient<TaiQuanPageVM>();
        services.AddTransient<DetailPageVM>();
        services.AddTransient<ForgotPasswordVM>();
        services.AddTransient<ResetPasswordVM>();
        services.AddTransient<ConfirmIdentityVM>();

        services.AddTransient<DishFormulaPageVM>();
        services.AddTransient<OrderDeliveryPageVM>();
        services.AddTransient<SelectLocationPageVM>();
        services.AddTransient<PrinterSettingsVM>();
        services.AddTransient<LabelPrinterSettingsVM>();
        services.AddTransient<AdditionPrinterSettingsVM>();
        services.AddTransient<AdditionPrinterLabelSettingsVM>();
        services.AddTransient<ChangePasswordVM>();
        services.AddTransient<KiemKhoMainPageVM>();
        services.AddTransient<ChiTietKiemKhoPageVM>();
        services.AddTransient<DeXuatVaTaoPhieuNhapPageVM>();
        services.AddTransient<LichSuKiemKhoPageVM>();
        services.AddTransient<DanhSachPhieuNhapHangPageVM>();
        services.AddTransient<ChiTietPhieuNhapHangPageVM>();

        // HRM ViewModels
        services.AddTransient<NhanVienChamCongPageVM>();
        services.AddTransient<ChiTietNhanVienPageVM>();
        services.AddTransient<ChamCongActionPageVM>();
        services.AddTransient<XinNghiPhepPageVM>();
        services.AddTransient<LichSuChinhSuaChamCongPageVM>();
        services.AddTransient<LeaveHistoryPageVM>();

        // Windows
        services.AddTransient<SplashWindow>();
        // Each resolution creates a new window object, so resolving DashboardWindow twice yields
        // two distinct windows.
        services.AddTransient<OnboardingWindow>();
        services.AddTransient<DashboardWindow>();

        // Views
        // Auth Pages
        services.AddTransient<LoginPage>();
        services.AddTransient<ExistingAccountPage>();
        services.AddTransient<ForgotPasswordPage>();
        services.AddTransient<ResetPasswordPage>();
        services.AddTransient<ConfirmIdentityPage>();

        // Main Pages
        services.AddTransient<TaiQuanPage>();
        // Where a page's constructor takes one of the view models registered above, each new page
        // receives a newly created view model rather than one shared with an earlier page
        // instance.
        services.AddTransient<TaiQuanMainPage>();
        services.AddTransient<TaiQuanSubAccountListPage>();
        services.AddTransient<TaiQuanEndShiftPage>();
        services.AddTransient<CashDenominationPage>();
        services.AddTransient<ReviewTaiQuanEndShiftPage>();
        services.AddTransient<AddExpensePage>();
        services.AddTransient<DebtLedgerPage>();
        services.AddTransient<DebtLedgerDetailPage>();
        services.AddTransient<DonHangMoiPage>();
        services.AddTransient<DonHangTuongLaiPage>();
        services.AddTransient<DonHangMoiListPage>();
        services.AddTransient<DonHangTuongLaiListPage>();
        services.AddTransient<Detail>();
        services.AddTransient<DriverReviewPage>();
        services.AddTransient<CustomerReviewPage>();
        services.AddTransient<DriverExternalReviewsPage>();
        services.AddTransient<CustomerExternalReviewsPage>();
        services.AddTransient<LichSuPage>();
        services.AddTransient<LichSuListPage>();
        services.AddTransient<ThongBaoPage>();
        services.AddTransient<ThongBaoListPage>();
        services.AddTransient<NotificationDetailPage>();
        services.AddTransient<VanHanhPage>();
        services.AddTransient<VanHanhListPage>();
        services.AddTransient<ReviewFromFoodAppPage>();
        services.AddTransient<ReviewFromFoodAppDetailPage>();
        services.AddTransient<ReviewFromWebsitePage>();
        services.AddTransient<KiemKhoMainPage>();
        services.AddTransient<ChiTietKiemKhoPage>();
        services.AddTransient<ThanhCongVaDeXuatNhapPage>();
        services.AddTransient<DeXuatVaTaoPhieuNhapPage>();
        services.AddTransient<LichSuKiemKhoPage>();
        services.AddTransient<DanhSachPhieuNhapHangPage>();
        services.AddTransient<ChiTietPhieuNhapHangPage>();

        // HRM Pages
        services.AddTransient<NhanVienChamCongPage>();
        services.AddTransient<ChiTietNhanVienPage>();
        services.AddTransient<ChamCongActionPage>();
        services.AddTransient<XinNghiPhepPage>();
        services.AddTransient<LichSuChinhSuaChamCongPage>();
        services.AddTransient<LichLamViecPage>();
        services.AddTransient<LeaveHistoryPage>();

        // Other Pages
        services.AddTransient<DishFormulaPage>();
        services.AddTransient<OrderDeliveryPage>();
        services.AddTransient<TonKhoListPage>();
        services.AddTransient<GiaVonPage>();
        services.AddTransient<TimKiemNguyenLieuPage>();
        services.AddTransient<RedeemRewardsPage>();
        services.AddTransient<SelectLocationPage>();

        // DrawerViews - Main Drawer Pages
        services.AddTransient<PrinterSettingsPage>();
        services.AddTransient<LabelPrinterSettingsPage>();
        services.AddTransient<AdditionPrinterSettingsPage>();
        services.AddTransient<AdditionPrinterLabelSettingsPage>();
        services.AddTransient<RestoStoreSettingsPage>();
        services.AddTransient<MaintenanceFeaturePage>();

        // Built with default options, so a missing registration or a circular dependency is not
        // detected here; it only surfaces as an exception when the affected type is first
        // resolved. Disposable transients resolved directly from this root provider stay
        // referenced by it until the provider itself is disposed.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The REST, Firebase, printing, audio, tray and update services, all singletons.
    /// </summary>
    public static void AddApiServices(IServiceCollection services)
    {
        // API Services (Singleton for shared state)
        services.AddSingleton<IAuthService, AuthServiceImpl>();
        // Each implementation is created lazily on its first request and then reused for the
        // provider's lifetime, so any state it holds is shared by every view model and page that
        // injects it. A singleton whose constructor takes a transient keeps that single transient
        // instance for as long as the singleton lives.
        services.AddSingleton<IOrderService, OrderService>();
        services.AddSingleton<IMerchantReviewService, MerchantReviewService>();
        services.AddSingleton<IFoodAppReviewService, FoodAppReviewService>();
        services.AddSingleton<IWebsiteReviewService, WebsiteReviewService>();
        services.AddSingleton<IPrinterService, PrinterService>();
        services.AddSingleton<ILabelPrinterService, LabelPrinterService>();
        services.AddSingleton<IAudioService, AudioService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDineInService, DineInService>();
        services.AddSingleton<IDebtService, DebtService>();
        services.AddSingleton<ICrmLoyaltyService, CrmLoyaltyService>();
        services.AddSingleton<ICrmManagementService, CrmManagementService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IFirebasePrintingRequestService, FirebasePrintingRequestService>();
        services.AddSingleton<IFirebaseSpfCancellationService, FirebaseSpfCancellationService>();
        services.AddSingleton<IFirebaseShopeeCancellationService, FirebaseShopeeCancellationService>();
        services.AddSingleton<IFirebaseTiktokCancellationService, FirebaseTiktokCancellationService>();
        services.AddSingleton<IFirebaseBillingRequestService, FirebaseBillingRequestService>();
        services.AddSingleton<IFirebaseRestoShiftService, FirebaseRestoShiftService>();
        services.AddSingleton<IFirebaseRestoFeedbackService, FirebaseRestoFeedbackService>();
        services.AddSingleton<IFirebaseLowQtyInventoryService, FirebaseLowQtyInventoryService>();
        services.AddSingleton<IInventoryService, InventoryService>();
        services.AddSingleton<IAttendanceService, AttendanceService>();
        // TrayIconService and UpdateAppService are registered by concrete type only, so they
        // resolve under those exact types and not through any interface.
        services.AddSingleton<TrayIconService>();
        services.AddSingleton<UpdateAppService>();
    }
}
