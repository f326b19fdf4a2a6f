/*
 * Backs a detail page for one food-app review. LoadDetailAsync takes the review it is given and
 * asks IFoodAppReviewService for a fuller copy, falling back to the given review when the service
 * returns null or throws. The chosen review is stored in Review and copied into four observable
 * collections, and then every derived display property is announced by hand, because those
 * properties are computed from Review rather than stored. Two commands open an order's detail page
 * or its customer review page through a navigation service that can come from the constructor or
 * from SetNavigationService.
 */
using Ralvelia.Models;
using Ralvelia.Models.FoodAppReview;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Detail = Ralvelia.Views.Pages.Detail;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// ViewModel for Review from Food App detail page.
    /// </summary>
    public partial class ReviewFromFoodAppDetailPageVM : ObservableObject
    {
        private readonly IFoodAppReviewService _reviewService;
        /// <summary>
        /// Not readonly, so SetNavigationService can supply it after construction; both navigation
        /// commands return early while it is null.
        /// </summary>
        private IPageNavigationService? _nav;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool hasError;

        [ObservableProperty]
        private MerchantOrderReview? review;

        /// <summary>
        /// Computed, so it raises no change event of its own; LoadDetailAsync raises it in its
        /// finally block after IsLoading is cleared.
        /// </summary>
        public bool ShowContent => !IsLoading && Review != null;

        // Display properties
        public string ReviewerName => Review?.ReviewName ?? "Người dùng ẩn danh";
        /// <summary>
        /// Prefers the parsed CreatedAt as day/month/year with 24-hour time, then the raw
        /// ReviewCreatedAtStr text, then a dash when both are null.
        /// </summary>
        public string DateDisplay => Review?.CreatedAt?.ToString("dd/MM/yyyy HH:mm") ?? Review?.ReviewCreatedAtStr ?? "-";
        public double Rating => Review?.Rating ?? 0;
        /// <summary>
        /// One decimal place in the current culture, so a rating of 4 shows as 4.0, and a rating of
        /// 0 shows when no review is loaded.
        /// </summary>
        public string RatingText => $"{Rating:F1}";
        public string Comment => Review?.Comment ?? "";
        public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

        public string OrderSource => Review?.OrderSource ?? "";
        public string ConnectorMerchantName => Review?.ConnectorMerchantName ?? "";
        public bool HasConnectorName => !string.IsNullOrWhiteSpace(ConnectorMerchantName);

        public ObservableCollection<string> ImageUrls { get; } = new();
        /// <summary>
        /// These flags read the model's lists, not the collections, so they stay in step only while
        /// PopulateCollections mirrors the same review.
        /// </summary>
        public bool HasImages => Review?.ImageUrls != null && Review.ImageUrls.Count > 0;

        public ObservableCollection<string> OrderItems { get; } = new();
        public bool HasOrderItems => Review?.OrderItems != null && Review.OrderItems.Count > 0;

        public ObservableCollection<MerchantOrderReviewReply> Replies { get; } = new();
        public bool HasReplies => Review?.ReviewReplies != null && Review.ReviewReplies.Count > 0;

        public ObservableCollection<MerchantOrder> RelatedOrders { get; } = new();
        public bool HasRelatedOrders => Review?.RelatedMerchantOrders != null && Review.RelatedMerchantOrders.Count > 0;

        /// <summary>
        /// The navigation service is optional here because SetNavigationService can supply it
        /// later.
        /// </summary>
        public ReviewFromFoodAppDetailPageVM(IFoodAppReviewService reviewService, IPageNavigationService? nav = null)
        {
            _reviewService = reviewService;
            _nav = nav;
        }

        public void SetNavigationService(IPageNavigationService nav)
        {
            _nav = nav;
        }

        [RelayCommand]
        public async Task LoadDetailAsync(MerchantOrderReview reviewParam)
        {
            // Set before the await so bindings show the loading state while the fetch runs.
            IsLoading = true;
            HasError = false;
            
            try
            {
                // Fetch fresh data to get all details
                var fetchedReview = await _reviewService.GetReviewDetailAsync(reviewParam);
                // A null result is handled like a failure: the caller's review is shown as given.
                if (fetchedReview != null)
                {
                    Review = fetchedReview;
                }
                else
                {
                    Review = reviewParam;
                }
                
                // Both calls must follow the assignment to Review, since both read it.
                PopulateCollections();
                NotifyAllProperties();
            }
            catch (Exception)
            {
                Review = reviewParam;
                PopulateCollections();
                NotifyAllProperties();
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(ShowContent));
            }
        }

        /// <summary>
        /// Clearing all four first keeps a second load from appending to the previous review's
        /// items; a null list leaves its collection empty.
        /// </summary>
        private void PopulateCollections()
        {
            ImageUrls.Clear();
            OrderItems.Clear();
            Replies.Clear();
            RelatedOrders.Clear();
            
            if (Review?.ImageUrls != null)
            {
                foreach (var img in Review.ImageUrls) ImageUrls.Add(img);
            }
            if (Review?.OrderItems != null)
            {
                foreach (var item in Review.OrderItems) OrderItems.Add(item);
            }
            if (Review?.ReviewReplies != null)
            {
                foreach (var reply in Review.ReviewReplies) Replies.Add(reply);
            }
            if (Review?.RelatedMerchantOrders != null)
            {
                foreach (var order in Review.RelatedMerchantOrders) RelatedOrders.Add(order);
            }
        }

        /// <summary>
        /// Required because these properties are computed from Review, and the generated Review
        /// setter announces only Review itself; a new computed property must be added here or the
        /// view will not refresh it.
        /// </summary>
        private void NotifyAllProperties()
        {
            OnPropertyChanged(nameof(ReviewerName));
            OnPropertyChanged(nameof(DateDisplay));
            OnPropertyChanged(nameof(Rating));
            OnPropertyChanged(nameof(RatingText));
            OnPropertyChanged(nameof(Comment));
            OnPropertyChanged(nameof(HasComment));
            OnPropertyChanged(nameof(OrderSource));
            OnPropertyChanged(nameof(ConnectorMerchantName));
            OnPropertyChanged(nameof(HasConnectorName));
            OnPropertyChanged(nameof(HasImages));
            OnPropertyChanged(nameof(HasOrderItems));
            OnPropertyChanged(nameof(HasReplies));
            OnPropertyChanged(nameof(HasRelatedOrders));
        }

        [RelayCommand]
        private void NavigateToOrderDetail(MerchantOrder order)
        {
            if (order == null || _nav == null) return;
            
            // The page gets the same navigation service and a hidden bottom tab, and it receives
            // the parameter through OnNavigatedTo before NavigateTo is given it as well.
            var detailPage = new Detail(_nav) { ShowBottomTab = false };
            var parameter = new DetailNavigationParameter 
            { 
                SourcePage = "ReviewFromFoodAppDetail",
                MerchantOrder = order
            };
            detailPage.OnNavigatedTo(parameter);
            _nav.NavigateTo(detailPage, parameter);
        }

        [RelayCommand]
        private void NavigateToCustomerReview(MerchantOrder order)
        {
            if (order == null || _nav == null) return;

            // Unlike NavigateToOrderDetail, this builds no page instance; it passes the page type
            // and the order to the generic overload.
            _nav.NavigateTo<CustomerReviewPage, MerchantOrder>(order);
        }
    }
}
