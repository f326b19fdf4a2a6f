/*
 * Detail page for a single food-app review. The view model is built in the constructor without a
 * navigation service, and Initialize supplies one later. SetReview loads the review at once if the
 * page is already loaded. Otherwise it stores the review and waits for the first Loaded event, so
 * the detail load always happens on a page that is in the visual tree.
 */
using Ralvelia.Models.FoodAppReview;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages
{
    public partial class ReviewFromFoodAppDetailPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly ReviewFromFoodAppDetailPageVM _viewModel;
        /// <summary>
        /// Holds the most recent review passed to SetReview, which the deferred load reads when
        /// Loaded fires.
        /// </summary>
        private MerchantOrderReview? _pendingReview;

        public bool ShowHeader => true;
        public string HeaderTitle => "Chi tiết đánh giá";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public ReviewFromFoodAppDetailPage(IFoodAppReviewService reviewService)
        {
            InitializeComponent();
            // The navigation service is null until Initialize calls SetNavigationService.
            _viewModel = new ReviewFromFoodAppDetailPageVM(reviewService, null!);
            DataContext = _viewModel;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel.SetNavigationService(nav);
        }

        public void SetReview(MerchantOrderReview review)
        {
            _pendingReview = review;
            // Nếu page đã load rồi thì load ngay
            if (IsLoaded)
            {
                _viewModel.LoadDetailAsync(review);
            }
            else
            {
                // Page chưa load → chờ Loaded event
                Loaded += OnFirstLoaded;
            }
        }

        private void OnFirstLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so the deferred load runs on the first Loaded event only and not
            // on later re-loads.
            Loaded -= OnFirstLoaded;
            // Reads the field rather than a captured value, so the review set most recently before
            // loading is the one shown.
            if (_pendingReview != null)
            {
                _viewModel.LoadDetailAsync(_pendingReview);
            }
        }
    }
}
