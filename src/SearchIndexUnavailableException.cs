/*
 * Defines an InvalidOperationException for when no search index exists, with its message from
 * AppStrings.
 */
using System;


namespace WelviRo
{
    public sealed class SearchIndexUnavailableException : InvalidOperationException
    {
        public SearchIndexUnavailableException()
            : base(AppStrings.NoSearchIndexAvailable) { }
    }
}
