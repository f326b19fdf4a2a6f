/*
 * Wraps one dish and one sales program for a promotion list, with a selection flag that raises
 * change notifications. The price shown comes from the dish's discount price when it has one,
 * otherwise its list price, minus DiscountValue and never below zero. For example, a price of 30
 * with no discount price and a DiscountValue of 40 gives a FinalPrice of 0.
 */
using System;
using Ralvelia.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>
    /// 【支持联动与互斥的拍平菜品容器类】
    /// 作用：为 UI 展示层提供极度纯净的独立促销菜品视图
    /// </summary>
    public partial class PromoDishItem : ObservableObject
    {
        private bool _isSelected;
        /// <summary>
        /// Starts as an empty RestoDish, so OriginalPrice and FinalPrice can be read before a dish
        /// is assigned.
        /// </summary>
        public RestoDish Dish { get; set; } = new RestoDish();

        // 业务必须字段：是否为终极“免费购买（第二份半价）”
        public bool IsFree { get; set; }

        // 兼容保留的字段：价格折扣面值（折扣价模式下记录 原价-折扣价；减价模式下记录减价金额）
        public decimal DiscountValue { get; set; }

        // 原始标价
        public decimal OriginalPrice => Dish.discountPrice ?? Dish.price;

        // 动态终值 = 原价减去 DiscountValue，最低为 0
        public decimal FinalPrice => Math.Max(0, OriginalPrice - DiscountValue);

        /// <summary>
        /// Starts as an empty program, so ProgramName reads Program.name without a null check on
        /// Program.
        /// </summary>
        public RestoSalesProgram Program { get; set; } = new RestoSalesProgram();
        public string ProgramName => Program.name;

        // Checkbox 的子集是否勾选
        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty notifies only when the value actually changes, so setting the same value
            // again raises no event.
            set => SetProperty(ref _isSelected, value);
            // 注意：这里不需要写任何 OnPropertyChanging 或联动代码！
            // 所有的全选、取消、联动互斥逻辑全部由后台 PromoSettingsDialogVM 控制。
        }
    }
}
