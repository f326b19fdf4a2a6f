/*
 * Swaps UserControls into one ContentControl and keeps the pages that were left on a stack, so
 * GoBack can return to them. Initialize must run first, because both navigation methods throw
 * InvalidOperationException until a content control is set. Each page's parameter is carried on
 * the content control's Tag, and NavigateTo saves the outgoing page together with the Tag it had.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Navigation
{
    /// <summary>
    /// Centralized navigation service for in-window UserControl navigation
    /// Uses a stack to support back navigation between pages
    /// </summary>
    public class PageNavigationService : IPageNavigationService
    {
        private ContentControl _contentControl;
        /// <summary>
        /// Each entry pairs a page with the Tag value it had when it was left, and the most
        /// recently left page is on top.
        /// </summary>
        private readonly Stack<(UserControl page, object parameter)> _navigationStack = new Stack<(UserControl, object)>();
        private UserControl _currentPage;

        /// <summary>
        /// Initialize the navigation service with the content control that will display pages
        /// </summary>
        public void Initialize(ContentControl contentControl)
        {
            _contentControl = contentControl ?? throw new ArgumentNullException(nameof(contentControl));
        }

        /// <summary>
        /// Navigate to a new page and push current page onto the navigation stack
        /// </summary>
        public void NavigateTo(UserControl page, object parameter = null)
        {
            if (_contentControl == null)
                throw new InvalidOperationException("Navigation service not initialized. Call Initialize() first.");

            // Push current page onto stack before navigating (if there is a current page)
            if (_currentPage != null)
            {
                // When no page has been shown yet, nothing is pushed. The first page shown goes
                // onto the stack only when a second page replaces it.
                _navigationStack.Push((_currentPage, _contentControl.Tag));
            }

            _contentControl.Tag = parameter;
            _contentControl.Content = page;
            _currentPage = page;
        }

        /// <summary>
        /// Navigate back to the previous page in the navigation stack
        /// </summary>
        public void GoBack(object parameter = null)
        {
            if (_contentControl == null)
                throw new InvalidOperationException("Navigation service not initialized. Call Initialize() first.");

            // If stack is empty, we're at the first page - do nothing
            if (_navigationStack.Count == 0)
                return;

            // Pop the previous page
            var (prevPage, _) = _navigationStack.Pop();
            
            _contentControl.Tag = parameter;
            _contentControl.Content = prevPage;
            _currentPage = prevPage;
        }
    }
}
