/*
 * Holds view data for metadata: a header with its inspection entries, and an editable field that
 * tracks a value against the original. Value raises PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Modules.MetadataProcessing;

namespace Selmelia.Views
{
    public sealed class MetadataInspectionGroup
    {
        public string Header { get; set; } = string.Empty;
        public List<MetadataInspectionEntry> Entries { get; set; } = new();
    }

    public sealed class EditableMetadataField : INotifyPropertyChanged
    {
        private string _value = string.Empty;

        public string Key { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string OriginalValue { get; init; } = string.Empty;

        public string Value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                // Null is stored as an empty string, so Value never returns null.
                _value = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Compares case-sensitively, so changing "abc" to "ABC" counts as a change. The result is
        /// computed on each read and raises no change notification of its own.
        /// </summary>
        public bool HasChanges => !string.Equals(_value ?? string.Empty, OriginalValue ?? string.Empty, StringComparison.Ordinal);

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
