/*
 * Describes one step of a guided tour: the element to point at, the text to show, and how to place
 * it against that element.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Selmelia
{
	public class GuidedTourStep
	{
		public UIElement Target { get; set; }
		public string Message { get; set; }
		/// <summary>
		/// Defaults to showing below the target, with no offset.
		/// </summary>
		public PlacementMode Placement { get; set; } = PlacementMode.Bottom;
		public double HorizontalOffset { get; set; } = 0;
		public double VerticalOffset { get; set; } = 0;
	}
}
