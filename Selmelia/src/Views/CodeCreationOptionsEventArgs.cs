/*
 * Carries a CodeGenerationOptions instance to event handlers; the constructor stores it as given
 * in the read-only Options property.
 */
using Selmelia.Modules;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public sealed class CodeCreationOptionsEventArgs : EventArgs
    {
        public CodeCreationOptionsEventArgs(CodeGenerationOptions options)
        {
            Options = options;
        }

        public CodeGenerationOptions Options { get; }
    }
}
