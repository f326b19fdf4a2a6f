/*
 * Runs an address-picking page. Text typed into the search box starts a delayed lookup through the
 * order service, and the matches fill a bound list along with a loading flag and an empty-state
 * flag. Picking a match fetches its details and returns them with coordinates. A typed address
 * that matches no listed entry returns with zero coordinates, and backing out returns no address.
 * Load must run first, because every return path sends the stored location type back through the
 * navigation service.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class SelectLocationPageVM : ObservableObject
    {
        private readonly IOrderService _orderService;
        private readonly IPageNavigationService _navigationService;
        [ObservableProperty]
        private string searchQuery = string.Empty;

        [ObservableProperty]
        private bool isSearching;

        [ObservableProperty]
        private bool showEmptyState;

        [ObservableProperty]
        private ObservableCollection<AddressPoi> addressResults = new();

        /// <summary>
        /// Set only by Load and sent back unchanged in every result, so the caller knows which
        /// location was being chosen.
        /// </summary>
        private SelectLocationType _locationType;
        /// <summary>
        /// Holds the pending debounce, and each change to the query cancels it, so only the last
        /// query outlives the delay.
        /// </summary>
        private CancellationTokenSource? _debounceCts;

        public SelectLocationPageVM(IOrderService orderService, IPageNavigationService? navigationService = null)
        {
            _orderService = orderService;
            _navigationService = navigationService!;
        }

        public void Load(SelectLocationNavigationParameter parameter)
        {
            // Assigning SearchQuery also runs OnSearchQueryChanged, so a prefilled address longer
            // than three characters starts a search at once.
            SearchQuery = parameter.CurrentAddress ?? string.Empty;
            _locationType = parameter.LocationType;
            AddressResults.Clear();
            ShowEmptyState = false;
        }

        partial void OnSearchQueryChanged(string value)
        {
            // Chiudi l’eventuale debounce precedente
            _debounceCts?.Cancel();

            // Se troppo corto → pulisci risultati
            if (string.IsNullOrWhiteSpace(value) || value.Length <= 3)
            {
                // Queries of up to three characters, such as "Via", clear the list and start no
                // search; "Via R" (five characters) goes on to the debounce.
                AddressResults.Clear();
                ShowEmptyState = false;
                return;
            }

            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;
            // The continuation runs only if the 1200 ms delay completes uncancelled. Typing "Roma"
            // and then "Roman" 500 ms later leaves only the "Roman" search.
            _ = Task.Delay(1200, token).ContinueWith(async _ =>
            {
                // Checks the token again, since cancellation can arrive after the delay ends but
                // before this body runs.
                if (token.IsCancellationRequested) return;
                await SearchAddressAsync(value);
            }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        private async Task SearchAddressAsync(string keyword)
        {
            try
            {
                // Toggle loader ON
                Application.Current?.Dispatcher.Invoke(() => IsSearching = true);

                // This runs on a pool thread, so every property change goes through the
                // dispatcher; with no current application, those updates are skipped.
                var results = await _orderService.FindAddressAsync(keyword);

                // Torniamo sul thread UI per aggiornare i risultati
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // A new collection replaces the old one instead of being refilled in place, so
                    // the setter raises the change notification.
                    AddressResults = new ObservableCollection<AddressPoi>(results);
                    // Shows the empty state only when a search of more than three characters found
                    // nothing.
                    ShowEmptyState = results.Count == 0 && keyword.Length > 3;
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                // Toggle loader OFF sempre, anche in caso di errore
                Application.Current?.Dispatcher.Invoke(() => IsSearching = false);
            }
        }

        [RelayCommand]
        private async Task SelectSuggestedAddress(AddressPoi poi)
        {
            if (poi == null)
                return;

            IsSearching = true;
            try
            {
                var addressDetails = await _orderService.GetAddressDetailsAsync(poi);

                // Details without a location leave the page open; the finally block still turns
                // the loader off.
                if (addressDetails?.location != null)
                {
                    var location = new AddressLocation
                    {
                        name = addressDetails.name ?? string.Empty,
                        address = addressDetails.address ?? string.Empty,
                        location = new AddressCoordinate
                        {
                            latitude = addressDetails.location.latitude,
                            longitude = addressDetails.location.longitude
                        }
                    };
                    GoBackWithResult(location);
                }
            }
            catch (Exception)
            {
            }
            finally { IsSearching = false; }
        }

        [RelayCommand]
        private void UseManualAddress()
        {
            if (string.IsNullOrWhiteSpace(SearchQuery))
                return;

            // An exact, case-sensitive match between the typed text and a result's address goes
            // through the suggestion path, so real coordinates are fetched.
            AddressPoi? match = AddressResults.FirstOrDefault(a => a.address == SearchQuery);
            if (match != null)
            {
                SelectSuggestedAddressCommand.Execute(match);
                return;
            }

            // With no match, the raw text is returned with an empty name and coordinates 0, 0.
            var freeText = new AddressLocation
            {
                name = string.Empty,
                address = SearchQuery,
                location = new AddressCoordinate { latitude = 0, longitude = 0 }
            };

            GoBackWithResult(freeText);
        }

        [RelayCommand]
        private void GoBack()
        {
            // Anche qui: nessun risultato → ritorno “neutro”
            GoBackWithResult(null);
        }

        private void GoBackWithResult(AddressLocation? selectedAddress)
        {
            var result = new SelectLocationResultParameter
            {
                SelectedAddress = selectedAddress,
                LocationType = _locationType
            };

            // If no navigation service was injected, nothing happens and the page stays open.
            _navigationService?.GoBack(result);
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // Setting an empty query also runs OnSearchQueryChanged, which cancels any pending
            // debounce before the list is cleared.
            SearchQuery = string.Empty;
            AddressResults.Clear();
            ShowEmptyState = false;
        }
    }
}
