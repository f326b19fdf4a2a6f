/*
 * Holds user account, store and subscription values as observable properties for data binding. The
 * CommunityToolkit source generator turns each [ObservableProperty] field into a public property
 * (for example _jwtToken into JwtToken) that raises PropertyChanged when its value changes, and
 * the class must stay partial for that generated code to attach.
 */
using Ralvelia.Models;
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.State
{  
    public partial class UserModel : ObservableObject
    {
        /// <summary>
        /// None of the string fields has an initializer, so each is null until assigned.
        /// </summary>
        [ObservableProperty]
        private string _name;
        [ObservableProperty]
        private string _phone;
        [ObservableProperty]
        private string _email;
        [ObservableProperty]
        private string _myReferralCode;
        [ObservableProperty]
        private string _jwtToken;
        [ObservableProperty]
        private string _customWebsiteUrl;
        [ObservableProperty]
        private string _nameOnlineStore;
        [ObservableProperty]
        private string _restoDisplayName;
        [ObservableProperty]
        private string _address;
        [ObservableProperty]
        private string _companyInfo;
        /// <summary>
        /// The subscription and trial dates are nullable, so an unset date stays null instead of
        /// DateTime.MinValue.
        /// </summary>
        [ObservableProperty]
        private DateTime? _toDateSubscription;
        [ObservableProperty]
        private DateTime? _fromDateSubscription;
        [ObservableProperty]
        private DateTime? _restoTrialToDate;
        [ObservableProperty]
        private DateTime? _restoTrialFromDate;
        [ObservableProperty]
        private string _nameSubscription;
        /// <summary>
        /// The connector counts are nullable ints, so code reading them must handle null.
        /// </summary>
        [ObservableProperty]
        private int? _numberCrmConnector;
        [ObservableProperty]
        private int? _numberRestoConnector;
        [ObservableProperty]
        private int? _numberOnlineStoreConnector;
        [ObservableProperty]
        private int? _numberInventoryConnector;
        [ObservableProperty]
        private int? _numberRestoInvoiceConnector;
        [ObservableProperty]
        private int? _numberGrabConnector;
        [ObservableProperty]
        private int? _numberSpfConnector;
        [ObservableProperty]
        private int? _numberKDeliveryConnector;
        [ObservableProperty]
        private int? _numberBefoodConnector;
        [ObservableProperty]
        private int? _numberXanhConnector;
        [ObservableProperty]
        private int? _numberEmployeeMgtConnector;
    }
}
