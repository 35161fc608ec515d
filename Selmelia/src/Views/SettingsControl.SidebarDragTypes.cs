using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Selmelia.Utilities;
using ExpanderAnims = Selmelia.Utilities.ExpanderAnimations;

namespace Selmelia.Views;

public partial class SettingsControl : UserControl
{
	private class SidebarItemVM
	{
		public string Id { get; set; }

		public string Title { get; set; }

		public bool Enabled { get; set; }

		public int Order { get; set; }
	}

	private class InsertionAdorner : Adorner
	{
		private double _y;

		private Brush _cachedBrush;

		public InsertionAdorner(UIElement adornedElement) : base(adornedElement)
		{
			// Hit testing is off, so the line never takes drag or mouse events meant for the
			// element underneath.
			IsHitTestVisible = false;
			// The brush is looked up once per adorner. FindResource throws if the key is missing,
			// and later changes to that resource are not picked up.
			_cachedBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush");
		}

		public void SetY(double y)
		{
			_y = y;
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			Pen pen = new Pen(_cachedBrush, 2.0);
			// If the adorned element is not a FrameworkElement, the width is zero and the line has
			// no length.
			double width = (AdornedElement as FrameworkElement)?.ActualWidth ?? 0.0;
			drawingContext.DrawLine(pen, new Point(0.0, _y), new Point(width, _y));
		}
	}
}
