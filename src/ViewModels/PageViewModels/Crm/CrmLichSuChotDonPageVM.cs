/*
 * View-model building blocks for the CRM customer order-history page. CrmCustomerRowVM turns one
 * CrmCustomerReportItem into display-ready strings once, at construction, using the CrmFormat
 * helpers. CrmSelectableChip and CrmInactiveOption are bindable selection items. Only the option
 * reports a selection to its owner, through the callback it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Components.Crm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

public sealed record CrmStatItem(string Label, string Value, bool ShowDivider);

public sealed record CrmSourceTag(string Label, string Color);

public sealed class CrmCustomerRowVM
{
    public CrmCustomerRowVM(CrmCustomerReportItem customer)
    {
        // The bucket is derived from the order count and is used here only for its color.
        var bucket = CrmFormat.BucketOf(customer.OrderCount);
        var name = customer.CustomerDetails?.name?.Trim();
        var sources = CrmFormat.UniqueSources(customer);

        RawPhone = customer.CustomerPhone ?? string.Empty;
        // The name is trimmed first, so a null, empty or whitespace-only name falls back to the
        // placeholder. Initials receives the trimmed name, possibly null, together with the phone.
        Name = string.IsNullOrEmpty(name) ? "Khách chưa có tên" : name;
        Phone = CrmFormat.FormatPhone(customer.CustomerPhone);
        Initials = CrmFormat.Initials(name, customer.CustomerPhone);
        BucketColor = bucket.Color;
        OrderText = $"{customer.OrderCount} đơn";
        // Only the first three unique sources become tags. Known source ids take their label and
        // color from OrderSources. Unknown ids are shown as the raw id with a fixed fallback
        // color.
        Sources = sources.Take(3).Select(s => CrmFormat.OrderSources.TryGetValue(s, out var info)
                ? new CrmSourceTag(info.Label, info.Color)
                : new CrmSourceTag(s, "#676B84"))
            .ToList();
        // For example, five sources give three tags plus "+2", while three or fewer give null.
        MoreSources = sources.Count > 3 ? $"+{sources.Count - 3}" : null;

        var lastOrder = CrmFormat.ParseDate(customer.LastOrderTime);
        // An unparseable date leaves LastOrderText null but shows a dash in LastOrderDate.
        LastOrderText = lastOrder.HasValue ? $"Gần nhất {lastOrder.Value:dd/MM/yyyy}" : null;
        LastOrderDate = lastOrder?.ToString("dd/MM/yyyy") ?? "—";
    }

    public string RawPhone { get; }
    public string Name { get; }
    public string Phone { get; }
    public string Initials { get; }
    public string BucketColor { get; }
    public string OrderText { get; }
    public IReadOnlyList<CrmSourceTag> Sources { get; }
    public string? MoreSources { get; }
    public string? LastOrderText { get; }
    public string LastOrderDate { get; }
}

public sealed class CrmSelectableChip : ObservableObject
{
    public CrmSelectableChip(string id, string label, string color)
    {
        Id = id;
        Label = label;
        Color = color;
    }

    public string Id { get; }
    public string Label { get; }
    public string Color { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notification is raised on every assignment, even when the value does not change.
            _isSelected = value;
            OnPropertyChanged();
        }
    }
}

public sealed partial class CrmInactiveOption : ObservableObject
{
    private readonly Action<int> _onSelected;

    public CrmInactiveOption(int value, string label, bool selected, Action<int> onSelected)
    {
        Value = value;
        Label = label;
        isSelected = selected;
        _onSelected = onSelected;
    }

    public int Value { get; }
    public string Label { get; }

    [ObservableProperty] private bool isSelected;

    /// <summary>
    /// Only a change to true invokes the callback, with this option's Value. Deselecting does
    /// nothing. Because the constructor writes the field directly, an initially selected option
    /// does not fire it.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value) _onSelected(Value);
    }
}
