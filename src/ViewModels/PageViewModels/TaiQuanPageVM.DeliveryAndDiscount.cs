using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Globalization;
using SkiaSharp;

namespace Ralvelia.ViewModels.PageViewModels
{
	public partial class TaiQuanPageVM : ObservableObject
	{
		[RelayCommand]
		private void ClearDeliveryInfo()
		{
			DeliveryContactBookId = null;
			DeliveryCustomerName = string.Empty;
			DeliveryCustomerPhone = string.Empty;
			DeliveryCustomerEmail = string.Empty;
			DeliveryAddress = string.Empty;
			DeliveryAddressLat = 0;
			DeliveryAddressLng = 0;
			ExpectedDeliveryTime = null;
			ShippingCostInput = string.Empty;
			HasShippingCost = false;
			IsShipperInternal = false;
			// Clearing the phone forces a reload of phone-based discounts and a promo recheck.
			// Saving delivery info later refreshes without forcing.
			RefreshDiscountsForCustomerPhoneAsync(forceRefresh: true);
			CheckPromoIfCustomerPhoneChanged();
		}

		/// <summary>TAM SOAT ORDER: mở tab Giao hàng để nhập tiền ship; ô phí ship được focus khi chuyển tab.</summary>
		public void OpenShippingFeeInDeliveryTab()
		{
			// A shipping line already in the cart prefills the input, formatted with no decimals.
			// HasShippingCost is reset so the fee counts as pending until it is added again.
			var existing = CartItems.FirstOrDefault(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase));
			if (existing != null && existing.price > 0)
			{
				ShippingCostInput = existing.price.ToString("0");
			}
			HasShippingCost = false;
			// TAM SOAT ORDER: không thêm món Phí ship vào giỏ cho đến khi bấm "Thêm phí ship"
			ShouldFocusShippingFee = true;
			ActiveRightTab = "delivery";
		}

		private void SaveDeliveryInfoToCart()
		{
			// Contact fields go to the order being edited only when one exists; the discount
			// refresh and promo check still run for a new order.
			if (_editingOrder != null)
			{
				_editingOrder.customerName = DeliveryCustomerName;
				_editingOrder.customerPhone = DeliveryCustomerPhone;
				_editingOrder.customerEmail = DeliveryCustomerEmail;
				_editingOrder.deliveryAddress = DeliveryAddress;
				_editingOrder.deliveryLat = DeliveryAddressLat;
				_editingOrder.deliveryLong = DeliveryAddressLng;
				_editingOrder.expectedDeliveryTime = ExpectedDeliveryTime;
				_editingOrder.shipperInternal = IsShipperInternal;
			}
			RefreshDiscountsForCustomerPhoneAsync(forceRefresh: false);
			CheckPromoIfCustomerPhoneChanged();
		}

		private void LoadDeliveryInfoFromCart()
		{
			if (_editingOrder != null)
			{
				DeliveryCustomerName = _editingOrder.customerName ?? string.Empty;
				DeliveryCustomerPhone = _editingOrder.customerPhone ?? string.Empty;
				DeliveryCustomerEmail = _editingOrder.customerEmail ?? string.Empty;
				DeliveryAddress = _editingOrder.deliveryAddress ?? string.Empty;
				// Missing coordinates load as 0 and a missing internal-shipper flag as false,
				// matching what ClearDeliveryInfo sets.
				DeliveryAddressLat = _editingOrder.deliveryLat ?? 0;
				DeliveryAddressLng = _editingOrder.deliveryLong ?? 0;
				ExpectedDeliveryTime = _editingOrder.expectedDeliveryTime;
				IsShipperInternal = _editingOrder.shipperInternal ?? false;
			}
		}

		[RelayCommand]
		private void AddShippingCost()
		{
			if (string.IsNullOrWhiteSpace(ShippingCostInput))
			{
				return;
			}

			// Parsing uses the current culture, so the decimal and group separators follow the
			// machine settings. Empty input is ignored silently; zero, negative or unparseable
			// input gets a warning.
			if (!decimal.TryParse(ShippingCostInput, out var cost) || cost <= 0)
			{
				MessageBox.Show("Phí ship phải là số tiền > 0", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// At most one shipping line is kept: an existing one is replaced, not added to. This
			// lookup is case-sensitive, unlike the ones used when the tab opens and when a fee
			// comes back from the delivery page.
			var existing = CartItems.FirstOrDefault(d => d.name == "Phí ship");
			if (existing != null)
			{
				CartItems.Remove(existing);
			}

			var shippingItem = new RestoOrderDish
			{
				name = "Phí ship",
				quantity = 1,
				price = cost,
				unitPrice = cost,
				discountPrice = null,
				unitDiscountPrice = null,
				comment = string.Empty
			};
			CartItems.Add(shippingItem);
			HasShippingCost = true;
			RecalculateCart();
		}

		[RelayCommand]
		private void RemoveShippingCost()
		{
			var existing = CartItems.FirstOrDefault(d => d.name == "Phí ship");
			if (existing != null)
			{
				// Shipping discounts are dropped only when a shipping line was actually removed.
				// The input and flag are cleared either way.
				CartItems.Remove(existing);

				// Xóa các discount của phí ship
				var shippingDiscounts = CartDiscounts.Where(d => d.isShippingDiscount).ToList();
				foreach (var discount in shippingDiscounts)
				{
					CartDiscounts.Remove(discount);
				}
			}

			HasShippingCost = false;
			ShippingCostInput = string.Empty;
			RecalculateCart();
		}

		/// <summary>Đổi quà - dùng <see cref="DeliveryCustomerPhone"/> của tab Giao hàng.</summary>
		[RelayCommand]
		private async Task OpenRedeemRewardsAsync()
		{
			var phoneTrim = (DeliveryCustomerPhone ?? string.Empty).Trim();
			// A blank phone and an invalid phone show the same warning. The trimmed number is the
			// one passed on to the rewards page.
			if (string.IsNullOrWhiteSpace(phoneTrim))
			{
				await MaterialDialogHelper.ShowWarningAsync(
					"Hãy nhập số điện thoại của bạn để hệ thống xác nhận điểm và thực hiện đổi quà.",
					"Số điện thoại không hợp lệ").ConfigureAwait(true);
				return;
			}

			if (!Utils.Helper.IsValidVietnamPhoneNumber(phoneTrim))
			{
				await MaterialDialogHelper.ShowWarningAsync(
					"Hãy nhập số điện thoại của bạn để hệ thống xác nhận điểm và thực hiện đổi quà.",
					"Số điện thoại không hợp lệ").ConfigureAwait(true);
				return;
			}

			_navPageService.NavigateTo<RedeemRewardsPage, RedeemRewardsNavigationParameter>(
				new RedeemRewardsNavigationParameter
				{
					PhoneNumber = phoneTrim,
					CustomerName = DeliveryCustomerName,
					CustomerEmail = DeliveryCustomerEmail,
					CustomerAddress = DeliveryAddress,
					AddressLat = DeliveryAddressLat,
					AddressLng = DeliveryAddressLng,
					ContactBookId = DeliveryContactBookId,
					HostTaiQuanVm = this
				});
		}

		/// <summary>Mở trang GrabExpress (tạo/chỉnh đơn giao hàng) - từ tab Giao hàng trong Tại quán.</summary>
		[RelayCommand]
		private void OpenGrabExpress()
		{
			// The order is built without the system ship-fee line before it is handed to the
			// delivery page.
			var restoOrder = BuildRestoOrder(false);
			var deliveryInfo = new RestoOrderDeliveryInfo
			{
				restoOrder = restoOrder,
				from = "TaiQuan"
			};
			_navPageService.NavigateTo<OrderDeliveryPage, OrderDeliveryNavigationParameter>(new OrderDeliveryNavigationParameter
			{
				SourcePage = "TaiQuan",
				RestoOrderDeliveryInfo = deliveryInfo
			});
		}

		/// <summary>Áp sửa thông tin giao từ GrabExpress (chỉ DROPOFF khi nguồn là tab Giao hàng Tại quán).</summary>
		public void ApplyDeliveryEditsFromOrderDeliveryPage(OrderDeliveryExitApplyParameter p)
		{
			DeliveryCustomerName = p.DropoffName ?? string.Empty;
			DeliveryCustomerPhone = p.DropoffPhone ?? string.Empty;
			DeliveryCustomerEmail = p.DropoffEmail ?? string.Empty;
			DeliveryAddress = p.DropoffAddress ?? string.Empty;
			DeliveryAddressLat = p.DropoffLat;
			DeliveryAddressLng = p.DropoffLng;
			// On this path the dropoff note replaces the order comment; the Grab Express apply
			// path below leaves the comment unchanged.
			OrderComment = p.DropoffNote ?? string.Empty;
			SaveDeliveryInfoToCart();
		}

		/// <summary>TAM SOAT ORDER: Đặt Grab Express - áp thông tin giao từ trang Giao hàng về tab Giao hàng tại quán (Đặt từ GrabExpress).</summary>
		public void ApplyGrabExpressShippingFromDeliveryPage(GrabExpressTaiQuanApplyParameter p)
		{
			DeliveryCustomerName = p.DropoffName ?? string.Empty;
			DeliveryCustomerPhone = p.DropoffPhone ?? string.Empty;
			DeliveryCustomerEmail = p.DropoffEmail ?? string.Empty;
			DeliveryAddress = p.DropoffAddress ?? string.Empty;
			DeliveryAddressLat = p.DropoffLat;
			DeliveryAddressLng = p.DropoffLng;
			// TAM SOAT ORDER: áp món Phí ship lên giỏ hàng
			ApplyShippingFeeToCart(p.ShippingAmount);
			SaveDeliveryInfoToCart();
			SwitchRightTabCommand.Execute("delivery");
		}

		private void ApplyShippingFeeToCart(decimal cost)
		{
			// A zero or negative fee from the delivery page leaves the cart and HasShippingCost
			// unchanged.
			if (cost <= 0)
			{
				return;
			}
			var existing = CartItems.FirstOrDefault(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase));
			if (existing != null)
			{
				CartItems.Remove(existing);
			}

			var shippingItem = new RestoOrderDish
			{
				name = "Phí ship",
				quantity = 1,
				price = cost,
				unitPrice = cost,
				discountPrice = null,
				unitDiscountPrice = null,
				comment = string.Empty
			};
			CartItems.Add(shippingItem);
			HasShippingCost = true;
			// The input is written with the invariant culture and up to two decimals, e.g. 15000.5
			// becomes "15000.5", while AddShippingCost parses it with the current culture.
			ShippingCostInput = cost.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			RecalculateCart();
		}

		private void NotifyTaiQuanOrderButtonsChanged()
		{
			OnPropertyChanged(nameof(IsPersistedNonTemporaryOrder));
			OnPropertyChanged(nameof(ShowSaveDraftButton));
			OnPropertyChanged(nameof(AreTaiQuanActionButtonsEnabled));
		}

		private async Task<bool> ValidateTaiQuanPrepareOrderBeforeSaveAsync()
		{
			var itemDong = CartItems.FirstOrDefault(d => d.quantity <= 0);
			if (itemDong != null)
			{
				var itemName = itemDong.name;
				await MaterialDialogHelper.ShowWarningAsync($"Số lượng món không được để trống ở {itemName}", "Thông báo");
				return false;
			}

			// The order of checks matters: the empty-table case needs its own message, so the
			// missing-selection check requires at least one table.
			if (Tables.Count > 0 && SelectedTable == null)
			{
				await MaterialDialogHelper.ShowWarningAsync("Bạn phải chọn loại dịch vụ", "Thông báo");
				return false;
			}
			if (Tables.Count == 0)
			{
				await MaterialDialogHelper.ShowWarningAsync("Vui lòng nhập thông tin ở mục Thông tin quán trước", "Thông báo");
				return false;
			}
			return true;
		}

		/// <summary>Kiểm tra xem có order nào đang được tính tiền theo thời gian (theo tính giờ) của chính bàn này không (trừ order đang chỉnh sửa).
		/// Dựa vào serviceType trên order, và danh sách restoTableDishLinks của RestoTable đối chiếu món trong order có chargingByTimeUsage = true.</summary>
		private bool IsTableBlockedForTimeUsageOrder()
		{
			if (SelectedTable == null) return false;
			var restoTableName = SelectedTable.name;
			var restoTableId = SelectedTable.id;
			// A table without a name or with an id of 0 or less cannot be matched to orders, so it
			// never blocks.
			if (string.IsNullOrEmpty(restoTableName) || restoTableId <= 0) return false;

			var editingOrderId = _editingOrder?.orderId;
			// An order counts as on this table when its serviceType equals the table name exactly
			// (ordinal, case-sensitive). The order being edited is left out whether it matches by
			// orderId or by displayOrderId.
			var ordersOnTable = DineInOrders.Where(order =>
				string.Equals(order.serviceType, restoTableName, StringComparison.Ordinal)
				&& (string.IsNullOrEmpty(editingOrderId)
					|| (order.orderId != editingOrderId && order.displayOrderId != editingOrderId))).ToList();
			if (ordersOnTable.Count == 0) return false;

			// Tìm bàn tương ứng và lấy danh sách dishId đã gắn (restoTableDishLinks)
			var table = Tables.FirstOrDefault(t => t.id == restoTableId);
			if (table?.restoTableDishLinks == null || table.restoTableDishLinks.Count == 0) return false;

			// Có món được gắn theo thời gian sử dụng vào bàn này không? Nếu không thì không bị chặn.
			var tableDishIds = new HashSet<long>(table.restoTableDishLinks.Select(link => link.dishId));

			// Order bị chặn nếu có bất kỳ món nào có chargingByTimeUsage = true và khớp món thuộc danh sách gắn giờ của bàn.
			return ordersOnTable.Any(order => order.items?.Any(item =>
				item.chargingByTimeUsage == true
				&& (item.dishId ?? item.linkedDishId) is long dishId
				&& tableDishIds.Contains(dishId)) == true);
		}

		/// <summary>Kiểm tra món trong giỏ hàng có thuộc danh sách món gắn giờ (restoTableDishLinks) của Bàn đang chọn không.
		/// Bàn null, không có restoTableDishLinks hoặc không có món nào đối chiếu → trả về false.</summary>
		private bool IsCartHasTimeUsageDish()
		{
			if (SelectedTable == null) return false;

			var table = Tables.FirstOrDefault(t => t.id == SelectedTable.id);
			if (table?.restoTableDishLinks == null || table.restoTableDishLinks.Count == 0) return false;

			var linkedDishIds = new HashSet<long>(table.restoTableDishLinks.Select(link => link.dishId));

			// Unlike the blocking check, only dishId is matched here and chargingByTimeUsage is
			// not looked at, so any cart line with a linked dish counts.
			return CartItems.Any(dish =>
				dish.dishId is long dishId && linkedDishIds.Contains(dishId));
		}

		[RelayCommand]
		private void SetDiscountMode(string mode)
		{
			ManualDiscountMode = mode;
			ManualDiscountAmount = string.Empty;
			OnPropertyChanged(nameof(IsPercentageMode));
		}

		[RelayCommand]
		private async Task ApplyManualDiscount()
		{
			if (IsBlockAddDiscountManual)
			{
				await MaterialDialogHelper.ShowPermissionDeniedAsync("Không có quyền thêm giảm giá thủ công", "Vui lòng liên hệ quản lý để thực hiện thao tác này");
				return;
			}
			if (string.IsNullOrWhiteSpace(ManualDiscountAmount))
			{
				return;
			}

			if (!decimal.TryParse(ManualDiscountAmount, out var discountValue) || discountValue <= 0)
			{
				MessageBox.Show(
					ManualDiscountMode == "percentage" ? "Phần trăm giảm giá không hợp lệ, phải là số" : "Số tiền giảm giá không hợp lệ, phải là số",
					"Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (ManualDiscountMode == "percentage")
			{
				// Values from just above 0 up to 100 pass, so 0.5 is accepted even though the
				// message asks for 1 to 100.
				if (discountValue <= 0 || discountValue > 100)
				{
					MessageBox.Show("Phần trăm giảm giá phải từ 1 đến 100", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
			}

			// Kiểm tra giỏ hàng có sản phẩm
			if (CartItems.Count == 0)
			{
				MessageBox.Show("Không có sản phẩm trong giỏ hàng", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// The flag is cleared again before the method returns; no await lies between the two
			// assignments.
			IsAddingDiscount = true;

			var discountRequest = new RestoOrderDiscount
			{
				isShippingDiscount = false,
				restoDiscountType = "MANUAL_AMOUNT"
			};

			if (ManualDiscountMode == "percentage")
			{
				// Giảm theo phần trăm
				var totalBeforeDiscount = GetTotalExcludeDiscount(true);
				// The percentage is taken of GetTotalExcludeDiscount(true) and rounded to a whole
				// amount, e.g. 10% of 125,500 gives 12,550. The stored discount holds the fixed
				// amount, so later cart changes do not rescale it.
				var discountAmount = Math.Round(totalBeforeDiscount * discountValue / 100);
				discountRequest.amount = discountAmount;
				discountRequest.name = $"Giảm {discountValue}%";
			}
			else
			{
				// Giảm theo số tiền
				discountRequest.amount = discountValue;
				discountRequest.name = "Giảm tiền";
			}

			CartDiscounts.Add(discountRequest);
			ManualDiscountAmount = string.Empty;
			RecalculateCart();

			IsAddingDiscount = false;

			// Chuyển sang tab Order sau khi áp dụng giảm giá
			ActiveRightTab = "order";
		}

		[RelayCommand]
		private async Task ApplyDiscountChip(RestoDiscount selectedDiscount)
		{
			if (selectedDiscount == null || string.IsNullOrEmpty(selectedDiscount.code))
			{
				return;
			}

			if (CartItems.Count == 0)
			{
				await MaterialDialogHelper.ShowWarningAsync("Không có sản phẩm trong giỏ hàng", "Thông báo");
				return;
			}

			// Applied code discounts store the code as their name, so a code already in the cart
			// is found by name. A manual discount whose name equals the code would also match.
			if (CartDiscounts.Any(d => d.name == selectedDiscount.code))
			{
				await MaterialDialogHelper.ShowWarningAsync("Mã giảm giá đã tồn tại", "Thông báo");
				return;
			}

			if (selectedDiscount.isShippingDiscount == true)
			{
				if (!CartItems.Any(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase)))
				{
					await MaterialDialogHelper.ShowWarningAsync("Vui lòng chọn phí ship trước khi áp dụng mã giảm phí ship", "Thông báo");
					return;
				}
			}

			try
			{
				var totalShipping = CartItems
					.Where(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase))
					.Sum(d => d.price);
				var totalExcludeDiscount = GetTotalExcludeDiscount(false);
				// Shipping codes are checked against the shipping total and also pass the item
				// subtotal for the cap rule; other codes are checked against the subtotal with no
				// cap value.
				var amountCheckDiscount = selectedDiscount.isShippingDiscount == true ? totalShipping : totalExcludeDiscount;
				var subtotalForCapRule = selectedDiscount.isShippingDiscount == true ? totalExcludeDiscount : (decimal?)null;

				var restoOrderForCheck = BuildRestoOrder(false);
		
				var (result, msg) = await _dineInService.CheckDiscountAsync(
					selectedDiscount.code,
					amountCheckDiscount,
					subtotalForCapRule,
					restoOrderForCheck);
				if (result == null)
				{
					await MaterialDialogHelper.ShowWarningAsync(msg ?? "Không kiểm tra được mã giảm giá.", "Cảnh báo");
					return;
				}
				if (!result.status)
				{
					var errMsg = string.IsNullOrWhiteSpace(result.error) ? (msg ?? "Không thể áp dụng mã giảm giá.") : result.error!;
					await MaterialDialogHelper.ShowWarningAsync(errMsg, "Thông báo");
					return;
				}

				// Nếu kết quả check là isShipping và vẫn còn phí ship, gọi lại check với tổng ship để giảm trên số này.
				if (result != null && result.status
					&& result.isShippingDiscount == true
					&& totalShipping > 0
					&& selectedDiscount.isShippingDiscount != true)
				{
					var (resultShipping, msgShipping) = await _dineInService.CheckDiscountAsync(
						selectedDiscount.code,
						totalShipping,
						totalExcludeDiscount,
						restoOrderForCheck);
					if (resultShipping != null && resultShipping.status)
					{
						result = resultShipping;
					}
					else
					{
						var errMsg = string.IsNullOrWhiteSpace(resultShipping?.error) ? (msgShipping ?? "Không thể áp dụng mã giảm phí ship.") : resultShipping.error!;
						await MaterialDialogHelper.ShowWarningAsync(errMsg, "Thông báo");
						return;
					}
				}

				// TAM SOAT ORDER: Kiểm tra số tiền giảm không vượt quá capAmount (giá trị trong đơn)
				var appliedAmount = result.appliedAmount ?? 0;
				var isShippingFromApi = result.isShippingDiscount == true;

				// TAM SOAT ORDER: giảm áp trên ship — cần phí ship trong giỏ (đã chọn món Phí ship)
				if (isShippingFromApi && !CartItems.Any(d => string.Equals(d.name, "Phí ship", StringComparison.OrdinalIgnoreCase)))
				{
					await MaterialDialogHelper.ShowWarningAsync("Vui lòng chọn phí ship trước khi áp dụng mã giảm phí ship", "Thông báo");
					return;
				}

				// The applied amount may not exceed the cap for the kind of discount the server
				// returned. For example, with 30,000 shipping in the cart, a shipping result of
				// 35,000 is rejected.
				var capAmountFromApi = GetCapAmountForDiscountCheck(result, totalShipping, totalExcludeDiscount);
				if (appliedAmount > capAmountFromApi)
				{
					await MaterialDialogHelper.ShowWarningAsync(
						$"Giá trị giảm giá cao hơn giá trị trong đơn {capAmountFromApi:N0}",
						"Thông báo");
					return;
				}

				var personalDiscount = new RestoOrderDiscount
				{
					name = result.selectedDiscountCode ?? selectedDiscount.code,
					isShippingDiscount = isShippingFromApi,
					amount = appliedAmount,
					restoDiscountType = result.restoDiscountType ?? string.Empty
				};

				// Lưu id + chỉ số index để màn cấu hình giảm giá chọn khớp chip (tránh 2 dòng cùng mã/cùng tiền)
				if (selectedDiscount.id > 0)
				{
					personalDiscount.sourceRestoDiscountId = selectedDiscount.id;
				}
				var idxDish = DiscountsDishToShow.IndexOf(selectedDiscount);
				if (idxDish >= 0)
				{
					personalDiscount.sourceDiscountChipListIndex = idxDish;
				}
				else
				{
					var idxShip = DiscountsShippingToShow.IndexOf(selectedDiscount);
					if (idxShip >= 0)
					{
						personalDiscount.sourceDiscountChipListIndex = idxShip;
					}
				}

				// Only one shipping discount is kept: any earlier one is removed before the new
				// one is added. Item discounts stack.
				if (personalDiscount.isShippingDiscount)
				{
					foreach (var discount in CartDiscounts.Where(d => d.isShippingDiscount).ToList())
					{
						CartDiscounts.Remove(discount);
					}
				}

				CartDiscounts.Add(personalDiscount);
				RecalculateCart();
				ActiveRightTab = "order";
			}
			catch (Exception ex)
			{
				await MaterialDialogHelper.ShowWarningAsync(ex.Message, "Lỗi");
			}
		}

		/// <summary>Được gọi sau khi tạo đơn đổi quà CRM — cập nhật liên hệ/địa chỉ giao và gọi <see cref="CheckPromoProgramsAsync"/> khi giỏ hàng có món.</summary>
		public async Task ApplyCrmRedeemFreeDishAsync(
			string? customerName,
			string? customerEmail,
			string? customerAddress,
			double? addressLat,
			double? addressLng,
			long? contactBookId)
		{
			if (!string.IsNullOrWhiteSpace(customerName))
			{
				DeliveryCustomerName = customerName;
			}

			if (!string.IsNullOrWhiteSpace(customerEmail))
			{
				DeliveryCustomerEmail = customerEmail;
			}

			if (!string.IsNullOrWhiteSpace(customerAddress))
			{
				DeliveryAddress = customerAddress;
			}

			// Blank values and zero coordinates from the redeem flow leave the current delivery
			// fields as they are, so filled-in data is not wiped. A null contact book id is
			// ignored the same way.
			if (addressLat.HasValue && addressLat.Value != 0)
			{
				DeliveryAddressLat = addressLat.Value;
			}

			if (addressLng.HasValue && addressLng.Value != 0)
			{
				DeliveryAddressLng = addressLng.Value;
			}

			if (contactBookId.HasValue)
			{
				DeliveryContactBookId = contactBookId;
			}

			ActiveRightTab = "order";
			// Promo programs are checked only when the cart has items.
			if (CartItems.Count > 0)
			{
				await CheckPromoProgramsAsync().ConfigureAwait(true);
			}
		}

	}
}
