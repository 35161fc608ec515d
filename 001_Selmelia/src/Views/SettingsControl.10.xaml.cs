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

public partial class SettingsControl : UserControl, IComponentConnector, IStyleConnector
{
	private static readonly Dictionary<string, string> _translationFallbacks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ "RestartRequiredTitle", "Restart Required" },
		{ "RestartRequiredMessage", "Selmelia needs to restart to fully apply the new language. Restart now?" },
		{ "RestartNow", "Restart Now" },
		{ "RemindMeLater", "Cancel" }
	};

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			((SettingsControl)target).Loaded += new RoutedEventHandler(UserControl_Loaded);
			((SettingsControl)target).Unloaded += new RoutedEventHandler(UserControl_Unloaded);
			((SettingsControl)target).SizeChanged += new SizeChangedEventHandler(UserControl_SizeChanged);
			break;
		case 2:
			RootScroll = (ScrollViewer)target;
			break;
		case 3:
			MainGrid = (Grid)target;
			break;
		case 4:
			HeaderText = (TextBlock)target;
			break;
		case 5:
			MainContent = (StackPanel)target;
			break;
		case 6:
			GeneralSettingsPanel = (StackPanel)target;
			break;
		case 7:
			LanguagePanel = (StackPanel)target;
			break;
		case 8:
			cmbLanguage = (ComboBox)target;
			cmbLanguage.DropDownClosed += new EventHandler(cmbLanguage_DropDownClosed);
			((UIElement)cmbLanguage).PreviewKeyDown += new KeyEventHandler(cmbLanguage_PreviewKeyDown);
			break;
		case 9:
			ThemePanel = (StackPanel)target;
			break;
		case 10:
			cmbTheme = (ComboBox)target;
			((Selector)cmbTheme).SelectionChanged += new SelectionChangedEventHandler(cmbTheme_SelectionChanged);
			break;
		case 11:
			ScalePanel = (StackPanel)target;
			break;
		case 12:
			cmbAppScale = (ComboBox)target;
			((Selector)cmbAppScale).SelectionChanged += new SelectionChangedEventHandler(cmbAppScale_SelectionChanged);
			break;
		case 13:
			BehaviorExpander = (Expander)target;
			BehaviorExpander.Expanded += new RoutedEventHandler(AnyExpander_Expanded);
			BehaviorExpander.Collapsed += new RoutedEventHandler(AnyExpander_Collapsed);
			break;
		case 14:
			chkAutomaticUpdates = (CheckBox)target;
			((ToggleButton)chkAutomaticUpdates).Checked += new RoutedEventHandler(chkAutomaticUpdates_Changed);
			((ToggleButton)chkAutomaticUpdates).Unchecked += new RoutedEventHandler(chkAutomaticUpdates_Changed);
			break;
		case 15:
			chkAutoConvertOnDrop = (CheckBox)target;
			((ToggleButton)chkAutoConvertOnDrop).Checked += new RoutedEventHandler(chkAutoConvertOnDrop_Changed);
			((ToggleButton)chkAutoConvertOnDrop).Unchecked += new RoutedEventHandler(chkAutoConvertOnDrop_Changed);
			break;
		case 16:
			chkGPUAcceleration = (CheckBox)target;
			((ToggleButton)chkGPUAcceleration).Checked += new RoutedEventHandler(chkGPUAcceleration_Changed);
			((ToggleButton)chkGPUAcceleration).Unchecked += new RoutedEventHandler(chkGPUAcceleration_Changed);
			break;
		case 17:
			chkComfortMode = (CheckBox)target;
			((ToggleButton)chkComfortMode).Checked += new RoutedEventHandler(chkComfortMode_Changed);
			((ToggleButton)chkComfortMode).Unchecked += new RoutedEventHandler(chkComfortMode_Changed);
			break;
		case 18:
			chkDisableMovPreview = (CheckBox)target;
			((ToggleButton)chkDisableMovPreview).Checked += new RoutedEventHandler(chkDisableMovPreview_Changed);
			((ToggleButton)chkDisableMovPreview).Unchecked += new RoutedEventHandler(chkDisableMovPreview_Changed);
			break;
		case 19:
			chkDisableAllPreviews = (CheckBox)target;
			((ToggleButton)chkDisableAllPreviews).Checked += new RoutedEventHandler(chkDisableAllPreviews_Changed);
			((ToggleButton)chkDisableAllPreviews).Unchecked += new RoutedEventHandler(chkDisableAllPreviews_Changed);
			break;
		case 20:
			chkReduceMotion = (CheckBox)target;
			((ToggleButton)chkReduceMotion).Checked += new RoutedEventHandler(chkReduceMotion_Changed);
			((ToggleButton)chkReduceMotion).Unchecked += new RoutedEventHandler(chkReduceMotion_Changed);
			break;
		case 21:
			chkSmoothScroll = (CheckBox)target;
			((ToggleButton)chkSmoothScroll).Checked += new RoutedEventHandler(chkSmoothScroll_Changed);
			((ToggleButton)chkSmoothScroll).Unchecked += new RoutedEventHandler(chkSmoothScroll_Changed);
			break;
		case 22:
			AnimatedThemeFpsLimitRow = (StackPanel)target;
			break;
		case 23:
			cmbAnimatedThemeFpsLimit = (ComboBox)target;
			((Selector)cmbAnimatedThemeFpsLimit).SelectionChanged += new SelectionChangedEventHandler(cmbAnimatedThemeFpsLimit_SelectionChanged);
			break;
		case 24:
			btnBehaviorReset = (Button)target;
			((ButtonBase)btnBehaviorReset).Click += new RoutedEventHandler(btnBehaviorReset_Click);
			break;
		case 25:
			LicenseExpander = (Expander)target;
			LicenseExpander.Expanded += new RoutedEventHandler(AnyExpander_Expanded);
			LicenseExpander.Collapsed += new RoutedEventHandler(AnyExpander_Collapsed);
			break;
		case 26:
			txtLicenseStatus = (TextBlock)target;
			break;
		case 27:
			txtLicenseType = (TextBlock)target;
			break;
		case 28:
			lblLicenseDuration = (TextBlock)target;
			break;
		case 29:
			txtLicenseDuration = (TextBlock)target;
			break;
		case 30:
			btnChangeLicense = (Button)target;
			((ButtonBase)btnChangeLicense).Click += new RoutedEventHandler(btnChangeLicense_Click);
			break;
		case 31:
			LicenseActivationContainer = (StackPanel)target;
			break;
		case 32:
			LicenseActivationPanel = (Grid)target;
			break;
		case 33:
			LicenseKeyLabel = (TextBlock)target;
			break;
		case 34:
			txtLicenseKey = (TextBox)target;
			((System.Windows.Controls.Primitives.TextBoxBase)txtLicenseKey).TextChanged += new TextChangedEventHandler(txtLicenseKey_TextChanged);
			break;
		case 35:
			LicenseButtonsPanel = (StackPanel)target;
			break;
		case 36:
			btnActivateLicense = (Button)target;
			((ButtonBase)btnActivateLicense).Click += new RoutedEventHandler(btnActivateLicense_Click);
			break;
		case 37:
			btnPurchaseLicense = (Button)target;
			((ButtonBase)btnPurchaseLicense).Click += new RoutedEventHandler(btnPurchaseLicense_Click);
			break;
		case 38:
			ModuleManagementExpander = (Expander)target;
			ModuleManagementExpander.Expanded += new RoutedEventHandler(AnyExpander_Expanded);
			ModuleManagementExpander.Collapsed += new RoutedEventHandler(AnyExpander_Collapsed);
			break;
		case 39:
			txtModuleInstallPath = (TextBox)target;
			break;
		case 40:
			btnBrowseModulePath = (Button)target;
			((ButtonBase)btnBrowseModulePath).Click += new RoutedEventHandler(btnBrowseModulePath_Click);
			break;
		case 41:
			btnModulePathReset = (Button)target;
			((ButtonBase)btnModulePathReset).Click += new RoutedEventHandler(btnModulePathReset_Click);
			break;
		case 42:
			ImageCategoryHeader = (StackPanel)target;
			break;
		case 43:
			FfmpegModuleCard = (Border)target;
			break;
		case 44:
			txtFfmpegName = (TextBlock)target;
			break;
		case 45:
			txtFfmpegSize = (TextBlock)target;
			break;
		case 46:
			txtFfmpegStatus = (TextBlock)target;
			break;
		case 47:
			btnFfmpegRepair = (Button)target;
			((ButtonBase)btnFfmpegRepair).Click += new RoutedEventHandler(btnFfmpegRepair_Click);
			break;
		case 48:
			UpscalerMainContent = (Grid)target;
			break;
		case 49:
			txtUpscalerName = (TextBlock)target;
			break;
		case 50:
			txtUpscalerSize = (TextBlock)target;
			break;
		case 51:
			txtUpscalerStatus = (TextBlock)target;
			break;
		case 52:
			btnUpscalerInstall = (Button)target;
			((ButtonBase)btnUpscalerInstall).Click += new RoutedEventHandler(btnUpscalerInstall_Click);
			break;
		case 53:
			btnUpscalerUninstall = (Button)target;
			((ButtonBase)btnUpscalerUninstall).Click += new RoutedEventHandler(btnUpscalerUninstall_Click);
			break;
		case 54:
			UpscalerDescPanel = (Border)target;
			break;
		case 55:
			UpscalerInfoBtn = (Border)target;
			((UIElement)UpscalerInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 56:
			RemBgMainContent = (Grid)target;
			break;
		case 57:
			txtRemBgName = (TextBlock)target;
			break;
		case 58:
			txtRemBgSize = (TextBlock)target;
			break;
		case 59:
			txtRemBgStatus = (TextBlock)target;
			break;
		case 60:
			btnRemBgInstall = (Button)target;
			((ButtonBase)btnRemBgInstall).Click += new RoutedEventHandler(btnRemBgInstall_Click);
			break;
		case 61:
			btnRemBgUninstall = (Button)target;
			((ButtonBase)btnRemBgUninstall).Click += new RoutedEventHandler(btnRemBgUninstall_Click);
			break;
		case 62:
			RemBgDescPanel = (Border)target;
			break;
		case 63:
			RemBgInfoBtn = (Border)target;
			((UIElement)RemBgInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 64:
			DocumentCategoryHeader = (StackPanel)target;
			break;
		case 65:
			LibreOfficeMainContent = (Grid)target;
			break;
		case 66:
			txtOfficeName = (TextBlock)target;
			break;
		case 67:
			txtLibreOfficeSize = (TextBlock)target;
			break;
		case 68:
			txtLibreOfficeStatus = (TextBlock)target;
			break;
		case 69:
			btnLibreOfficeInstall = (Button)target;
			((ButtonBase)btnLibreOfficeInstall).Click += new RoutedEventHandler(btnLibreOfficeInstall_Click);
			break;
		case 70:
			btnLibreOfficeUninstall = (Button)target;
			((ButtonBase)btnLibreOfficeUninstall).Click += new RoutedEventHandler(btnLibreOfficeUninstall_Click);
			break;
		case 71:
			LibreOfficeDescPanel = (Border)target;
			break;
		case 72:
			LibreOfficeInfoBtn = (Border)target;
			((UIElement)LibreOfficeInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 73:
			EbookCategoryHeader = (StackPanel)target;
			break;
		case 74:
			EbookMainContent = (Grid)target;
			break;
		case 75:
			txtEbookName = (TextBlock)target;
			break;
		case 76:
			txtEbookSize = (TextBlock)target;
			break;
		case 77:
			txtEbookStatus = (TextBlock)target;
			break;
		case 78:
			btnEbookInstall = (Button)target;
			((ButtonBase)btnEbookInstall).Click += new RoutedEventHandler(btnEbookInstall_Click);
			break;
		case 79:
			btnEbookUninstall = (Button)target;
			((ButtonBase)btnEbookUninstall).Click += new RoutedEventHandler(btnEbookUninstall_Click);
			break;
		case 80:
			EbookDescPanel = (Border)target;
			break;
		case 81:
			EbookInfoBtn = (Border)target;
			((UIElement)EbookInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 82:
			VectorCategoryHeader = (StackPanel)target;
			break;
		case 83:
			InkscapeMainContent = (Grid)target;
			break;
		case 84:
			txtVectorName = (TextBlock)target;
			break;
		case 85:
			txtInkscapeSize = (TextBlock)target;
			break;
		case 86:
			txtInkscapeStatus = (TextBlock)target;
			break;
		case 87:
			btnInkscapeInstall = (Button)target;
			((ButtonBase)btnInkscapeInstall).Click += new RoutedEventHandler(btnInkscapeInstall_Click);
			break;
		case 88:
			btnInkscapeUninstall = (Button)target;
			((ButtonBase)btnInkscapeUninstall).Click += new RoutedEventHandler(btnInkscapeUninstall_Click);
			break;
		case 89:
			InkscapeDescPanel = (Border)target;
			break;
		case 90:
			InkscapeInfoBtn = (Border)target;
			((UIElement)InkscapeInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 91:
			AudioCategoryHeader = (StackPanel)target;
			break;
		case 92:
			DemucsMainContent = (Grid)target;
			break;
		case 93:
			txtDemucsName = (TextBlock)target;
			break;
		case 94:
			txtDemucsSize = (TextBlock)target;
			break;
		case 95:
			txtDemucsStatus = (TextBlock)target;
			break;
		case 96:
			btnDemucsInstall = (Button)target;
			((ButtonBase)btnDemucsInstall).Click += new RoutedEventHandler(btnDemucsInstall_Click);
			break;
		case 97:
			btnDemucsUninstall = (Button)target;
			((ButtonBase)btnDemucsUninstall).Click += new RoutedEventHandler(btnDemucsUninstall_Click);
			break;
		case 98:
			DemucsDescPanel = (Border)target;
			break;
		case 99:
			DemucsInfoBtn = (Border)target;
			((UIElement)DemucsInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 100:
			SystemIntegrationCategoryHeader = (StackPanel)target;
			break;
		case 101:
			ContextMenuMainContent = (Grid)target;
			break;
		case 102:
			txtContextMenuName = (TextBlock)target;
			break;
		case 103:
			txtContextMenuStatus = (TextBlock)target;
			break;
		case 104:
			btnContextMenuEnable = (Button)target;
			((ButtonBase)btnContextMenuEnable).Click += new RoutedEventHandler(btnContextMenuEnable_Click);
			break;
		case 105:
			btnContextMenuDisable = (Button)target;
			((ButtonBase)btnContextMenuDisable).Click += new RoutedEventHandler(btnContextMenuDisable_Click);
			break;
		case 106:
			ContextMenuDescPanel = (Border)target;
			break;
		case 107:
			ContextMenuInfoBtn = (Border)target;
			((UIElement)ContextMenuInfoBtn).MouseLeftButtonDown += new MouseButtonEventHandler(ModuleInfoBtn_Click);
			break;
		case 108:
			SidebarExpander = (Expander)target;
			SidebarExpander.Expanded += new RoutedEventHandler(AnyExpander_Expanded);
			SidebarExpander.Collapsed += new RoutedEventHandler(AnyExpander_Collapsed);
			break;
		case 109:
			SidebarExpanderContent = (StackPanel)target;
			break;
		case 110:
			lstSidebarItems = (ListBox)target;
			((UIElement)lstSidebarItems).PreviewMouseLeftButtonDown += new MouseButtonEventHandler(lstSidebarItems_PreviewMouseLeftButtonDown);
			((UIElement)lstSidebarItems).PreviewMouseMove += new MouseEventHandler(lstSidebarItems_PreviewMouseMove);
			((UIElement)lstSidebarItems).Drop += new DragEventHandler(lstSidebarItems_Drop);
			((UIElement)lstSidebarItems).DragOver += new DragEventHandler(lstSidebarItems_DragOver);
			((UIElement)lstSidebarItems).GiveFeedback += new GiveFeedbackEventHandler(lstSidebarItems_GiveFeedback);
			((UIElement)lstSidebarItems).QueryContinueDrag += new QueryContinueDragEventHandler(lstSidebarItems_QueryContinueDrag);
			((UIElement)lstSidebarItems).PreviewMouseWheel += new MouseWheelEventHandler(lstSidebarItems_PreviewMouseWheel);
			((Selector)lstSidebarItems).SelectionChanged += new SelectionChangedEventHandler(lstSidebarItems_SelectionChanged);
			break;
		case 112:
			btnSidebarReset = (Button)target;
			((ButtonBase)btnSidebarReset).Click += new RoutedEventHandler(btnSidebarReset_Click);
			break;
		case 113:
			FileTypesExpander = (Expander)target;
			FileTypesExpander.Expanded += new RoutedEventHandler(AnyExpander_Expanded);
			FileTypesExpander.Collapsed += new RoutedEventHandler(AnyExpander_Collapsed);
			break;
		case 114:
			FileTypesGrid = (Grid)target;
			break;
		case 115:
			cbDefaultImageType = (ComboBox)target;
			((Selector)cbDefaultImageType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 116:
			cbDefaultModelType = (ComboBox)target;
			((Selector)cbDefaultModelType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 117:
			cbDefaultVideoType = (ComboBox)target;
			((Selector)cbDefaultVideoType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 118:
			cbDefaultAudioType = (ComboBox)target;
			((Selector)cbDefaultAudioType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 119:
			cbDefaultDocumentType = (ComboBox)target;
			((Selector)cbDefaultDocumentType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 120:
			cbDefaultArchiveType = (ComboBox)target;
			((Selector)cbDefaultArchiveType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 121:
			cbDefaultEBookType = (ComboBox)target;
			((Selector)cbDefaultEBookType).SelectionChanged += new SelectionChangedEventHandler(DefaultFileType_SelectionChanged);
			break;
		case 122:
			btnFileTypesReset = (Button)target;
			((ButtonBase)btnFileTypesReset).Click += new RoutedEventHandler(btnFileTypesReset_Click);
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IStyleConnector.Connect(int connectionId, object target)
	{
		if (connectionId == 111)
		{
			((ToggleButton)(CheckBox)target).Checked += new RoutedEventHandler(SidebarItemCheckBox_Changed);
			((ToggleButton)(CheckBox)target).Unchecked += new RoutedEventHandler(SidebarItemCheckBox_Changed);
		}
	}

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
			IsHitTestVisible = false;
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
			double width = (AdornedElement as FrameworkElement)?.ActualWidth ?? 0.0;
			drawingContext.DrawLine(pen, new Point(0.0, _y), new Point(width, _y));
		}
	}
}
