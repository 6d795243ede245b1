/*
 * Turns a long member name, made of the owner type's full name, a dot and the member name, into a
 * new XamlMember descriptor that the Microsoft.UI.Xaml.Markup layer can use to read or write that
 * member. The single method, CreateXamlMember, holds one switch case per known name. Each case
 * looks up the owner through GetXamlTypeByName, builds the member with this provider, a short name
 * and a type-name string, and may flag it as a dependency property. It then attaches get_N_/set_N_
 * delegates, or marks it read-only when there is no setter. A name with no case yields null.
 */
namespace PribeZa.PribeZa_XamlTypeInfo
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Markup;  
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::WinRT;
#nullable enable
    partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// Builds the descriptor for one member, chosen only by exact text. For example,
        /// "PribeZa.LineItem.Text" reaches the LineItem case, which creates a member named "Text"
        /// of type "String" wired to get_56_LineItem_Text and set_56_LineItem_Text.
        /// "PribeZa.LineItem.Missing" matches no case and returns null. A new XamlMember is built
        /// on each call, and nothing in this method keeps it.
        /// </summary>
        private IXamlMember CreateXamlMember(string longMemberName)
        {
            // Starts as null so that any name without a case falls through the switch and is
            // returned as null, which is how an unknown member is reported to the caller.
            XamlMember member = default;

            // A C# string switch compares with ordinal, case-sensitive equality, so
            // "pribeza.lineitem.text" would not match. A null argument matches no case and also
            // yields null instead of throwing. Two identical case labels would not compile, so
            // each long name maps to exactly one entry.
            switch (longMemberName)
            {
                // Every case follows the same shape. It resolves the owner type by name, creates
                // the member with this provider, the short member name and the member's type name,
                // optionally calls SetIsDependencyProperty, and then assigns a Getter and either a
                // Setter or SetIsReadOnly. The N in ownerN, get_N_ and set_N_ is the same within a
                // case.
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    // The hard cast throws InvalidCastException if GetXamlTypeByName returns
                    // something other than a XamlUserType, and no member is returned in that case;
                    // a null result passes the cast unchanged. Every case declares its own
                    // numbered owner local because all switch sections share one scope, so a
                    // repeated name would not compile.
                    XamlUserType owner0 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    // The short name passed here is the last segment of the case label. The type
                    // is passed only as a name string, and its spelling, such as "Boolean" rather
                    // than "System.Boolean", is carried by the member unchanged.
                    member = new XamlMember(this, "UseCompactResources", "Boolean");
                    // Only some entries call this. Whether a member is flagged depends on the case
                    // alone, not on its owner or type: framework controls here are mostly flagged,
                    // while many app view-model members are not.
                    member.SetIsDependencyProperty();
                    // The getter and setter are attached as method groups, so the names must match
                    // existing methods with compatible signatures or the file does not compile.
                    // The number in each name has to match the number used in the rest of the
                    // case.
                    member.Getter = get_0_XamlControlsResources_UseCompactResources;
                    member.Setter = set_0_XamlControlsResources_UseCompactResources;
                    // C# forbids falling from one switch section into the next, so every case must
                    // end in break, or another jump, for the file to compile.
                    break;
                // The four Windows.UI.Color entries, A, R, G and B, share one owner name, and none
                // is flagged as a dependency property. Each has both a getter and a setter, so
                // markup can set the channels one at a time.
                case "Windows.UI.Color.A":
                    XamlUserType owner1 = (XamlUserType) GetXamlTypeByName("Windows.UI.Color");
                    // "Byte" limits each channel to 0 through 255. A value such as 300 cannot be
                    // held in this type, so any conversion to it happens before the setter is
                    // reached.
                    member = new XamlMember(this, "A", "Byte");
                    member.Getter = get_1_Color_A;
                    member.Setter = set_1_Color_A;
                    break;
                case "Windows.UI.Color.R":
                    XamlUserType owner2 = (XamlUserType) GetXamlTypeByName("Windows.UI.Color");
                    member = new XamlMember(this, "R", "Byte");
                    member.Getter = get_2_Color_R;
                    member.Setter = set_2_Color_R;
                    break;
                case "Windows.UI.Color.G":
                    XamlUserType owner3 = (XamlUserType) GetXamlTypeByName("Windows.UI.Color");
                    member = new XamlMember(this, "G", "Byte");
                    member.Getter = get_3_Color_G;
                    member.Setter = set_3_Color_G;
                    break;
                case "Windows.UI.Color.B":
                    XamlUserType owner4 = (XamlUserType) GetXamlTypeByName("Windows.UI.Color");
                    member = new XamlMember(this, "B", "Byte");
                    member.Getter = get_4_Color_B;
                    member.Setter = set_4_Color_B;
                    break;
                // ProgressBar has four entries. Three are flagged Boolean properties
                // (IsIndeterminate, ShowError, ShowPaused), and TemplateSettings is read-only and
                // not flagged.
                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    XamlUserType owner5 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new XamlMember(this, "IsIndeterminate", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_5_ProgressBar_IsIndeterminate;
                    member.Setter = set_5_ProgressBar_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    XamlUserType owner6 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new XamlMember(this, "ShowError", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_6_ProgressBar_ShowError;
                    member.Setter = set_6_ProgressBar_ShowError;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    XamlUserType owner7 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new XamlMember(this, "ShowPaused", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_7_ProgressBar_ShowPaused;
                    member.Setter = set_7_ProgressBar_ShowPaused;
                    break;
                // This TemplateSettings entry gets only a Getter and is not flagged as a
                // dependency property, unlike the InfoBar, InfoBadge, TeachingTip and
                // NavigationView TemplateSettings entries further down.
                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    XamlUserType owner8 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    member.Getter = get_8_ProgressBar_TemplateSettings;
                    // Read-only entries never assign a Setter. The member is marked read-only
                    // right after its Getter is attached, so the descriptor offers only reading.
                    member.SetIsReadOnly();
                    break;
                // ProgressRing has six entries. IsActive, IsIndeterminate, Maximum, Minimum and
                // Value are flagged and writable, and TemplateSettings is read-only and not
                // flagged.
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    XamlUserType owner9 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new XamlMember(this, "IsActive", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_9_ProgressRing_IsActive;
                    member.Setter = set_9_ProgressRing_IsActive;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    XamlUserType owner10 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new XamlMember(this, "IsIndeterminate", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_10_ProgressRing_IsIndeterminate;
                    member.Setter = set_10_ProgressRing_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    XamlUserType owner11 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    // Maximum, Minimum and Value are all declared "Double", so fractional bounds
                    // such as 0.5 are carried as is.
                    member = new XamlMember(this, "Maximum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_11_ProgressRing_Maximum;
                    member.Setter = set_11_ProgressRing_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    XamlUserType owner12 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new XamlMember(this, "Minimum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_12_ProgressRing_Minimum;
                    member.Setter = set_12_ProgressRing_Minimum;
                    break;
                // The ProgressRing TemplateSettings entry has the same shape as the ProgressBar
                // one: Getter only, read-only and not flagged.
                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    XamlUserType owner13 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    member.Getter = get_13_ProgressRing_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    XamlUserType owner14 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    member = new XamlMember(this, "Value", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_14_ProgressRing_Value;
                    member.Setter = set_14_ProgressRing_Value;
                    break;
                // InfoBar has fourteen entries, and each one calls SetIsDependencyProperty. Only
                // TemplateSettings lacks a setter.
                case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                    XamlUserType owner15 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "Content", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_15_InfoBar_Content;
                    member.Setter = set_15_InfoBar_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                    XamlUserType owner16 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "IsOpen", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_16_InfoBar_IsOpen;
                    member.Setter = set_16_InfoBar_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                    XamlUserType owner17 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    // The type is given as the full enum name
                    // "Microsoft.UI.Xaml.Controls.InfoBarSeverity".
                    // RemoteDiagnosisFindingViewModel.Severity further down is a plain "String",
                    // so the two Severity members differ in type despite sharing a short name.
                    member = new XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                    member.SetIsDependencyProperty();
                    member.Getter = get_17_InfoBar_Severity;
                    member.Setter = set_17_InfoBar_Severity;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                    XamlUserType owner18 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "IsClosable", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_18_InfoBar_IsClosable;
                    member.Setter = set_18_InfoBar_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                    XamlUserType owner19 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                    member.SetIsDependencyProperty();
                    member.Getter = get_19_InfoBar_ActionButton;
                    member.Setter = set_19_InfoBar_ActionButton;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                    XamlUserType owner20 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    // ICommand is named under the System.Windows.Input namespace, the .NET
                    // projection of the command interface, rather than under a Microsoft.UI.Xaml
                    // namespace.
                    member = new XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_20_InfoBar_CloseButtonCommand;
                    member.Setter = set_20_InfoBar_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                    XamlUserType owner21 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    // Command parameters are declared "Object", so any value can be passed through
                    // to the command.
                    member = new XamlMember(this, "CloseButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_21_InfoBar_CloseButtonCommandParameter;
                    member.Setter = set_21_InfoBar_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                    XamlUserType owner22 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_22_InfoBar_CloseButtonStyle;
                    member.Setter = set_22_InfoBar_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                    XamlUserType owner23 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_23_InfoBar_ContentTemplate;
                    member.Setter = set_23_InfoBar_ContentTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                    XamlUserType owner24 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_24_InfoBar_IconSource;
                    member.Setter = set_24_InfoBar_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                    XamlUserType owner25 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "IsIconVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_25_InfoBar_IsIconVisible;
                    member.Setter = set_25_InfoBar_IsIconVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                    XamlUserType owner26 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "Message", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_26_InfoBar_Message;
                    member.Setter = set_26_InfoBar_Message;
                    break;
                // This TemplateSettings is both flagged as a dependency property and read-only.
                // That combination recurs for InfoBadge, TeachingTip, NavigationView and
                // TabViewItem.
                case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                    XamlUserType owner27 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_27_InfoBar_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                    XamlUserType owner28 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    member = new XamlMember(this, "Title", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_28_InfoBar_Title;
                    member.Setter = set_28_InfoBar_Title;
                    break;
                // PersonPicture has eleven entries. All but TemplateSettings are flagged and
                // writable.
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeGlyph":
                    XamlUserType owner29 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "BadgeGlyph", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_29_PersonPicture_BadgeGlyph;
                    member.Setter = set_29_PersonPicture_BadgeGlyph;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeImageSource":
                    XamlUserType owner30 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "BadgeImageSource", "Microsoft.UI.Xaml.Media.ImageSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_30_PersonPicture_BadgeImageSource;
                    member.Setter = set_30_PersonPicture_BadgeImageSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeNumber":
                    XamlUserType owner31 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    // BadgeNumber is an "Int32", so a badge count is a whole number, whereas
                    // BadgeText and BadgeGlyph carry strings.
                    member = new XamlMember(this, "BadgeNumber", "Int32");
                    member.SetIsDependencyProperty();
                    member.Getter = get_31_PersonPicture_BadgeNumber;
                    member.Setter = set_31_PersonPicture_BadgeNumber;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeText":
                    XamlUserType owner32 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "BadgeText", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_32_PersonPicture_BadgeText;
                    member.Setter = set_32_PersonPicture_BadgeText;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.Contact":
                    XamlUserType owner33 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    // The contact type comes from Windows.ApplicationModel.Contacts rather than
                    // from the XAML namespaces, so its full name is spelled out.
                    member = new XamlMember(this, "Contact", "Windows.ApplicationModel.Contacts.Contact");
                    member.SetIsDependencyProperty();
                    member.Getter = get_33_PersonPicture_Contact;
                    member.Setter = set_33_PersonPicture_Contact;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.DisplayName":
                    XamlUserType owner34 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "DisplayName", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_34_PersonPicture_DisplayName;
                    member.Setter = set_34_PersonPicture_DisplayName;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.Initials":
                    XamlUserType owner35 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "Initials", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_35_PersonPicture_Initials;
                    member.Setter = set_35_PersonPicture_Initials;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.IsGroup":
                    XamlUserType owner36 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "IsGroup", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_36_PersonPicture_IsGroup;
                    member.Setter = set_36_PersonPicture_IsGroup;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.PreferSmallImage":
                    XamlUserType owner37 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "PreferSmallImage", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_37_PersonPicture_PreferSmallImage;
                    member.Setter = set_37_PersonPicture_PreferSmallImage;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.ProfilePicture":
                    XamlUserType owner38 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "ProfilePicture", "Microsoft.UI.Xaml.Media.ImageSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_38_PersonPicture_ProfilePicture;
                    member.Setter = set_38_PersonPicture_ProfilePicture;
                    break;
                // PersonPicture TemplateSettings is read-only and not flagged, matching the
                // ProgressBar and ProgressRing entries.
                case "Microsoft.UI.Xaml.Controls.PersonPicture.TemplateSettings":
                    XamlUserType owner39 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings");
                    member.Getter = get_39_PersonPicture_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                // CanvasControl has nine entries, and none calls SetIsDependencyProperty. Device,
                // Dpi, ReadyToDraw and Size are read-only; UseSharedDevice, ClearColor,
                // CustomDevice, DpiScale and ForceSoftwareRenderer are writable.
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.UseSharedDevice":
                    XamlUserType owner40 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    member = new XamlMember(this, "UseSharedDevice", "Boolean");
                    member.Getter = get_40_CanvasControl_UseSharedDevice;
                    member.Setter = set_40_CanvasControl_UseSharedDevice;
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.ClearColor":
                    XamlUserType owner41 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    // ClearColor is typed "Windows.UI.Color", the same type whose A, R, G and B
                    // members are registered at the top of the switch.
                    member = new XamlMember(this, "ClearColor", "Windows.UI.Color");
                    member.Getter = get_41_CanvasControl_ClearColor;
                    member.Setter = set_41_CanvasControl_ClearColor;
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.CustomDevice":
                    XamlUserType owner42 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    // CustomDevice and Device share the type
                    // "Microsoft.Graphics.Canvas.CanvasDevice". Only CustomDevice has a setter;
                    // Device is exposed for reading alone.
                    member = new XamlMember(this, "CustomDevice", "Microsoft.Graphics.Canvas.CanvasDevice");
                    member.Getter = get_42_CanvasControl_CustomDevice;
                    member.Setter = set_42_CanvasControl_CustomDevice;
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.Device":
                    XamlUserType owner43 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    member = new XamlMember(this, "Device", "Microsoft.Graphics.Canvas.CanvasDevice");
                    member.Getter = get_43_CanvasControl_Device;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.Dpi":
                    XamlUserType owner44 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    // Dpi and DpiScale are both "Single", a 32-bit float. Dpi is read-only while
                    // DpiScale can be set.
                    member = new XamlMember(this, "Dpi", "Single");
                    member.Getter = get_44_CanvasControl_Dpi;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.DpiScale":
                    XamlUserType owner45 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    member = new XamlMember(this, "DpiScale", "Single");
                    member.Getter = get_45_CanvasControl_DpiScale;
                    member.Setter = set_45_CanvasControl_DpiScale;
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.ForceSoftwareRenderer":
                    XamlUserType owner46 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    member = new XamlMember(this, "ForceSoftwareRenderer", "Boolean");
                    member.Getter = get_46_CanvasControl_ForceSoftwareRenderer;
                    member.Setter = set_46_CanvasControl_ForceSoftwareRenderer;
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.ReadyToDraw":
                    XamlUserType owner47 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    // ReadyToDraw has no setter, so markup can only observe it.
                    member = new XamlMember(this, "ReadyToDraw", "Boolean");
                    member.Getter = get_47_CanvasControl_ReadyToDraw;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl.Size":
                    XamlUserType owner48 = (XamlUserType) GetXamlTypeByName("Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl");
                    // Size uses the Windows.Foundation.Size struct name and is read-only.
                    member = new XamlMember(this, "Size", "Windows.Foundation.Size");
                    member.Getter = get_48_CanvasControl_Size;
                    member.SetIsReadOnly();
                    break;
                // LyricsOutlineLayer has five entries, all flagged and writable: Text,
                // OutlineBrush, OutlineThickness, TextFontSize and TextFontFamily.
                case "PribeZa.LyricsOutlineLayer.Text":
                    XamlUserType owner49 = (XamlUserType) GetXamlTypeByName("PribeZa.LyricsOutlineLayer");
                    // "Text" is also registered for LineItem, SelectorBarItem and NumberBox. The
                    // long name in the case label keeps them apart, and each has its own getter
                    // and setter pair.
                    member = new XamlMember(this, "Text", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_49_LyricsOutlineLayer_Text;
                    member.Setter = set_49_LyricsOutlineLayer_Text;
                    break;
                case "PribeZa.LyricsOutlineLayer.OutlineBrush":
                    XamlUserType owner50 = (XamlUserType) GetXamlTypeByName("PribeZa.LyricsOutlineLayer");
                    member = new XamlMember(this, "OutlineBrush", "Microsoft.UI.Xaml.Media.Brush");
                    member.SetIsDependencyProperty();
                    member.Getter = get_50_LyricsOutlineLayer_OutlineBrush;
                    member.Setter = set_50_LyricsOutlineLayer_OutlineBrush;
                    break;
                case "PribeZa.LyricsOutlineLayer.OutlineThickness":
                    XamlUserType owner51 = (XamlUserType) GetXamlTypeByName("PribeZa.LyricsOutlineLayer");
                    member = new XamlMember(this, "OutlineThickness", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_51_LyricsOutlineLayer_OutlineThickness;
                    member.Setter = set_51_LyricsOutlineLayer_OutlineThickness;
                    break;
                case "PribeZa.LyricsOutlineLayer.TextFontSize":
                    XamlUserType owner52 = (XamlUserType) GetXamlTypeByName("PribeZa.LyricsOutlineLayer");
                    // Font size and outline thickness are both "Double", so fractional sizes such
                    // as 12.5 pass through.
                    member = new XamlMember(this, "TextFontSize", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_52_LyricsOutlineLayer_TextFontSize;
                    member.Setter = set_52_LyricsOutlineLayer_TextFontSize;
                    break;
                case "PribeZa.LyricsOutlineLayer.TextFontFamily":
                    XamlUserType owner53 = (XamlUserType) GetXamlTypeByName("PribeZa.LyricsOutlineLayer");
                    member = new XamlMember(this, "TextFontFamily", "Microsoft.UI.Xaml.Media.FontFamily");
                    member.SetIsDependencyProperty();
                    member.Getter = get_53_LyricsOutlineLayer_TextFontFamily;
                    member.Setter = set_53_LyricsOutlineLayer_TextFontFamily;
                    break;
                // LSSS_Lyrics exposes one entry, a read-only collection. Its type string uses the
                // backtick-arity form "ObservableCollection`1" followed by the item type in angle
                // brackets.
                case "PribeZa.LSSS_Lyrics.Lines":
                    XamlUserType owner54 = (XamlUserType) GetXamlTypeByName("PribeZa.LSSS_Lyrics");
                    member = new XamlMember(this, "Lines", "System.Collections.ObjectModel.ObservableCollection`1<PribeZa.LineItem>");
                    member.Getter = get_54_LSSS_Lyrics_Lines;
                    member.SetIsReadOnly();
                    break;
                // LineItem has seven entries, and none is flagged as a dependency property. Only
                // Look is read-only; Index, Text, TimestampSeconds, IsActive, Countdown and
                // IsSelected all have setters.
                case "PribeZa.LineItem.Index":
                    XamlUserType owner55 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    member = new XamlMember(this, "Index", "Int32");
                    member.Getter = get_55_LineItem_Index;
                    member.Setter = set_55_LineItem_Index;
                    break;
                case "PribeZa.LineItem.Text":
                    XamlUserType owner56 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    member = new XamlMember(this, "Text", "String");
                    member.Getter = get_56_LineItem_Text;
                    member.Setter = set_56_LineItem_Text;
                    break;
                case "PribeZa.LineItem.TimestampSeconds":
                    XamlUserType owner57 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    // TimestampSeconds is a nullable double, written "System.Nullable`1<Double>".
                    // A line can therefore carry no timestamp (null) as well as a number of
                    // seconds such as 12.5.
                    member = new XamlMember(this, "TimestampSeconds", "System.Nullable`1<Double>");
                    member.Getter = get_57_LineItem_TimestampSeconds;
                    member.Setter = set_57_LineItem_TimestampSeconds;
                    break;
                case "PribeZa.LineItem.IsActive":
                    XamlUserType owner58 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    member = new XamlMember(this, "IsActive", "Boolean");
                    member.Getter = get_58_LineItem_IsActive;
                    member.Setter = set_58_LineItem_IsActive;
                    break;
                case "PribeZa.LineItem.Countdown":
                    XamlUserType owner59 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    // Countdown is typed "String" rather than a number, so whatever text the
                    // getter returns is passed through unchanged.
                    member = new XamlMember(this, "Countdown", "String");
                    member.Getter = get_59_LineItem_Countdown;
                    member.Setter = set_59_LineItem_Countdown;
                    break;
                case "PribeZa.LineItem.IsSelected":
                    XamlUserType owner60 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    member = new XamlMember(this, "IsSelected", "Boolean");
                    member.Getter = get_60_LineItem_IsSelected;
                    member.Setter = set_60_LineItem_IsSelected;
                    break;
                case "PribeZa.LineItem.Look":
                    XamlUserType owner61 = (XamlUserType) GetXamlTypeByName("PribeZa.LineItem");
                    // Look is typed with the app's own "PribeZa.LyricsLook" and has no setter.
                    member = new XamlMember(this, "Look", "PribeZa.LyricsLook");
                    member.Getter = get_61_LineItem_Look;
                    member.SetIsReadOnly();
                    break;
                // LSSS_MicLatencyDialog has one entry, MeasuredMs, an "Int32" with no setter, so
                // it is only read through this member.
                case "PribeZa.LSSS_MicLatencyDialog.MeasuredMs":
                    XamlUserType owner62 = (XamlUserType) GetXamlTypeByName("PribeZa.LSSS_MicLatencyDialog");
                    member = new XamlMember(this, "MeasuredMs", "Int32");
                    member.Getter = get_62_LSSS_MicLatencyDialog_MeasuredMs;
                    member.SetIsReadOnly();
                    break;
                // ValueThumbSlider has four entries, all flagged and writable: ThumbKind,
                // ThumbText, ThumbWidth and ThumbBrush.
                case "PribeZa.ValueThumbSlider.ThumbKind":
                    XamlUserType owner63 = (XamlUserType) GetXamlTypeByName("PribeZa.ValueThumbSlider");
                    // The app's enum is named by its full name "PribeZa.ValueThumbKind", the same
                    // way framework enums are named.
                    member = new XamlMember(this, "ThumbKind", "PribeZa.ValueThumbKind");
                    member.SetIsDependencyProperty();
                    member.Getter = get_63_ValueThumbSlider_ThumbKind;
                    member.Setter = set_63_ValueThumbSlider_ThumbKind;
                    break;
                case "PribeZa.ValueThumbSlider.ThumbText":
                    XamlUserType owner64 = (XamlUserType) GetXamlTypeByName("PribeZa.ValueThumbSlider");
                    member = new XamlMember(this, "ThumbText", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_64_ValueThumbSlider_ThumbText;
                    member.Setter = set_64_ValueThumbSlider_ThumbText;
                    break;
                case "PribeZa.ValueThumbSlider.ThumbWidth":
                    XamlUserType owner65 = (XamlUserType) GetXamlTypeByName("PribeZa.ValueThumbSlider");
                    member = new XamlMember(this, "ThumbWidth", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_65_ValueThumbSlider_ThumbWidth;
                    member.Setter = set_65_ValueThumbSlider_ThumbWidth;
                    break;
                case "PribeZa.ValueThumbSlider.ThumbBrush":
                    XamlUserType owner66 = (XamlUserType) GetXamlTypeByName("PribeZa.ValueThumbSlider");
                    member = new XamlMember(this, "ThumbBrush", "Microsoft.UI.Xaml.Media.Brush");
                    member.SetIsDependencyProperty();
                    member.Getter = get_66_ValueThumbSlider_ThumbBrush;
                    member.Setter = set_66_ValueThumbSlider_ThumbBrush;
                    break;
                // SelectorBar.Items is both flagged and read-only. The list itself cannot be
                // replaced through this member, and its type string names the element type
                // SelectorBarItem inside "IList`1<...>".
                case "Microsoft.UI.Xaml.Controls.SelectorBar.Items":
                    XamlUserType owner67 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBar");
                    member = new XamlMember(this, "Items", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.SelectorBarItem>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_67_SelectorBar_Items;
                    member.SetIsReadOnly();
                    break;
                // ItemContainer entries are not adjacent: Child is here and IsSelected follows the
                // SelectorBarItem cases. Case order in a switch does not affect matching, so
                // entries can sit anywhere.
                case "Microsoft.UI.Xaml.Controls.ItemContainer.Child":
                    XamlUserType owner68 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer");
                    member = new XamlMember(this, "Child", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_68_ItemContainer_Child;
                    member.Setter = set_68_ItemContainer_Child;
                    break;
                // SelectorBarItem has two flagged, writable entries, Text and Icon. Icon is typed
                // as IconElement.
                case "Microsoft.UI.Xaml.Controls.SelectorBarItem.Text":
                    XamlUserType owner69 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    member = new XamlMember(this, "Text", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_69_SelectorBarItem_Text;
                    member.Setter = set_69_SelectorBarItem_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBarItem.Icon":
                    XamlUserType owner70 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    member = new XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_70_SelectorBarItem_Icon;
                    member.Setter = set_70_SelectorBarItem_Icon;
                    break;
                // ItemContainer.IsSelected is another flagged Boolean. It is distinct from
                // LineItem.IsSelected, which is not flagged, and from
                // NavigationViewItemBase.IsSelected further down.
                case "Microsoft.UI.Xaml.Controls.ItemContainer.IsSelected":
                    XamlUserType owner71 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer");
                    member = new XamlMember(this, "IsSelected", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_71_ItemContainer_IsSelected;
                    member.Setter = set_71_ItemContainer_IsSelected;
                    break;
                // SelectedItem is typed as a SelectorBarItem rather than "Object", unlike the
                // SelectedItem entries on NavigationView and TabView.
                case "Microsoft.UI.Xaml.Controls.SelectorBar.SelectedItem":
                    XamlUserType owner72 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBar");
                    member = new XamlMember(this, "SelectedItem", "Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    member.SetIsDependencyProperty();
                    member.Getter = get_72_SelectorBar_SelectedItem;
                    member.Setter = set_72_SelectorBar_SelectedItem;
                    break;
                // NumberBox has nineteen entries, from Header to ValidationMode. Each one calls
                // SetIsDependencyProperty and has both a getter and a setter.
                case "Microsoft.UI.Xaml.Controls.NumberBox.Header":
                    XamlUserType owner73 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_73_NumberBox_Header;
                    member.Setter = set_73_NumberBox_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Value":
                    XamlUserType owner74 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    // Value, Minimum, Maximum, SmallChange and LargeChange are all "Double". A
                    // Minimum of 0 and a Maximum of 100 with SmallChange 1, for example, are
                    // carried as given.
                    member = new XamlMember(this, "Value", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_74_NumberBox_Value;
                    member.Setter = set_74_NumberBox_Value;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SpinButtonPlacementMode":
                    XamlUserType owner75 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    // The spin-button placement uses the enum name
                    // NumberBoxSpinButtonPlacementMode, so the member carries an enum value rather
                    // than a string.
                    member = new XamlMember(this, "SpinButtonPlacementMode", "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_75_NumberBox_SpinButtonPlacementMode;
                    member.Setter = set_75_NumberBox_SpinButtonPlacementMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Minimum":
                    XamlUserType owner76 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "Minimum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_76_NumberBox_Minimum;
                    member.Setter = set_76_NumberBox_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Maximum":
                    XamlUserType owner77 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "Maximum", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_77_NumberBox_Maximum;
                    member.Setter = set_77_NumberBox_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SmallChange":
                    XamlUserType owner78 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "SmallChange", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_78_NumberBox_SmallChange;
                    member.Setter = set_78_NumberBox_SmallChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.LargeChange":
                    XamlUserType owner79 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "LargeChange", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_79_NumberBox_LargeChange;
                    member.Setter = set_79_NumberBox_LargeChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.AcceptsExpression":
                    XamlUserType owner80 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "AcceptsExpression", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_80_NumberBox_AcceptsExpression;
                    member.Setter = set_80_NumberBox_AcceptsExpression;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Description":
                    XamlUserType owner81 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "Description", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_81_NumberBox_Description;
                    member.Setter = set_81_NumberBox_Description;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.HeaderTemplate":
                    XamlUserType owner82 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_82_NumberBox_HeaderTemplate;
                    member.Setter = set_82_NumberBox_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.IsWrapEnabled":
                    XamlUserType owner83 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "IsWrapEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_83_NumberBox_IsWrapEnabled;
                    member.Setter = set_83_NumberBox_IsWrapEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.NumberFormatter":
                    XamlUserType owner84 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    // The formatter is typed by the interface INumberFormatter2 from
                    // Windows.Globalization.NumberFormatting, so any implementing object can be
                    // assigned.
                    member = new XamlMember(this, "NumberFormatter", "Windows.Globalization.NumberFormatting.INumberFormatter2");
                    member.SetIsDependencyProperty();
                    member.Getter = get_84_NumberBox_NumberFormatter;
                    member.Setter = set_84_NumberBox_NumberFormatter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PlaceholderText":
                    XamlUserType owner85 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "PlaceholderText", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_85_NumberBox_PlaceholderText;
                    member.Setter = set_85_NumberBox_PlaceholderText;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PreventKeyboardDisplayOnProgrammaticFocus":
                    XamlUserType owner86 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "PreventKeyboardDisplayOnProgrammaticFocus", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_86_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    member.Setter = set_86_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionFlyout":
                    XamlUserType owner87 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "SelectionFlyout", "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase");
                    member.SetIsDependencyProperty();
                    member.Getter = get_87_NumberBox_SelectionFlyout;
                    member.Setter = set_87_NumberBox_SelectionFlyout;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionHighlightColor":
                    XamlUserType owner88 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    // Despite its name, SelectionHighlightColor is typed as a SolidColorBrush, not
                    // as a color value.
                    member = new XamlMember(this, "SelectionHighlightColor", "Microsoft.UI.Xaml.Media.SolidColorBrush");
                    member.SetIsDependencyProperty();
                    member.Getter = get_88_NumberBox_SelectionHighlightColor;
                    member.Setter = set_88_NumberBox_SelectionHighlightColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Text":
                    XamlUserType owner89 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "Text", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_89_NumberBox_Text;
                    member.Setter = set_89_NumberBox_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.TextReadingOrder":
                    XamlUserType owner90 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    // TextReadingOrder names the Microsoft.UI.Xaml enum of that name, which lives
                    // outside the Controls namespace.
                    member = new XamlMember(this, "TextReadingOrder", "Microsoft.UI.Xaml.TextReadingOrder");
                    member.SetIsDependencyProperty();
                    member.Getter = get_90_NumberBox_TextReadingOrder;
                    member.Setter = set_90_NumberBox_TextReadingOrder;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.ValidationMode":
                    XamlUserType owner91 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    member = new XamlMember(this, "ValidationMode", "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_91_NumberBox_ValidationMode;
                    member.Setter = set_91_NumberBox_ValidationMode;
                    break;
                // VolumeFaderMeter has fourteen entries. Level, LevelR and SecondaryLevel are
                // writable plain members that are not flagged. The other eleven, IsStereo through
                // IsVertical, are flagged and writable.
                case "PribeZa.VolumeFaderMeter.Level":
                    XamlUserType owner92 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "Level", "Double");
                    member.Getter = get_92_VolumeFaderMeter_Level;
                    member.Setter = set_92_VolumeFaderMeter_Level;
                    break;
                case "PribeZa.VolumeFaderMeter.LevelR":
                    XamlUserType owner93 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    // LevelR is registered like Level, a writable Double without the
                    // dependency-property flag. It sits beside the flagged IsStereo member, which
                    // takes the other path.
                    member = new XamlMember(this, "LevelR", "Double");
                    member.Getter = get_93_VolumeFaderMeter_LevelR;
                    member.Setter = set_93_VolumeFaderMeter_LevelR;
                    break;
                case "PribeZa.VolumeFaderMeter.IsStereo":
                    XamlUserType owner94 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "IsStereo", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_94_VolumeFaderMeter_IsStereo;
                    member.Setter = set_94_VolumeFaderMeter_IsStereo;
                    break;
                case "PribeZa.VolumeFaderMeter.Volume":
                    XamlUserType owner95 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    // Volume is flagged, whereas Level just above is not. Within one owner, each
                    // member's handling is decided by its own case.
                    member = new XamlMember(this, "Volume", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_95_VolumeFaderMeter_Volume;
                    member.Setter = set_95_VolumeFaderMeter_Volume;
                    break;
                case "PribeZa.VolumeFaderMeter.SecondaryLevel":
                    XamlUserType owner96 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    // SecondaryLevel, like Level and LevelR, skips SetIsDependencyProperty, while
                    // SecondaryVolume right after takes it.
                    member = new XamlMember(this, "SecondaryLevel", "Double");
                    member.Getter = get_96_VolumeFaderMeter_SecondaryLevel;
                    member.Setter = set_96_VolumeFaderMeter_SecondaryLevel;
                    break;
                case "PribeZa.VolumeFaderMeter.SecondaryVolume":
                    XamlUserType owner97 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "SecondaryVolume", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_97_VolumeFaderMeter_SecondaryVolume;
                    member.Setter = set_97_VolumeFaderMeter_SecondaryVolume;
                    break;
                case "PribeZa.VolumeFaderMeter.IsDual":
                    XamlUserType owner98 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "IsDual", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_98_VolumeFaderMeter_IsDual;
                    member.Setter = set_98_VolumeFaderMeter_IsDual;
                    break;
                case "PribeZa.VolumeFaderMeter.IsSecondaryEnabled":
                    XamlUserType owner99 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "IsSecondaryEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_99_VolumeFaderMeter_IsSecondaryEnabled;
                    member.Setter = set_99_VolumeFaderMeter_IsSecondaryEnabled;
                    break;
                case "PribeZa.VolumeFaderMeter.SecondaryToolTip":
                    XamlUserType owner100 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    // SecondaryToolTip is "Object", so either a string or a UI element can be
                    // assigned.
                    member = new XamlMember(this, "SecondaryToolTip", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_100_VolumeFaderMeter_SecondaryToolTip;
                    member.Setter = set_100_VolumeFaderMeter_SecondaryToolTip;
                    break;
                case "PribeZa.VolumeFaderMeter.ShowFader":
                    XamlUserType owner101 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "ShowFader", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_101_VolumeFaderMeter_ShowFader;
                    member.Setter = set_101_VolumeFaderMeter_ShowFader;
                    break;
                case "PribeZa.VolumeFaderMeter.ShowTicks":
                    XamlUserType owner102 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "ShowTicks", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_102_VolumeFaderMeter_ShowTicks;
                    member.Setter = set_102_VolumeFaderMeter_ShowTicks;
                    break;
                case "PribeZa.VolumeFaderMeter.ShowDbText":
                    XamlUserType owner103 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "ShowDbText", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_103_VolumeFaderMeter_ShowDbText;
                    member.Setter = set_103_VolumeFaderMeter_ShowDbText;
                    break;
                case "PribeZa.VolumeFaderMeter.MeterHeight":
                    XamlUserType owner104 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    // MeterHeight is a flagged Double; the RoomMemberViewModel has a separate
                    // read-only CardMeterHeight.
                    member = new XamlMember(this, "MeterHeight", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_104_VolumeFaderMeter_MeterHeight;
                    member.Setter = set_104_VolumeFaderMeter_MeterHeight;
                    break;
                case "PribeZa.VolumeFaderMeter.IsVertical":
                    XamlUserType owner105 = (XamlUserType) GetXamlTypeByName("PribeZa.VolumeFaderMeter");
                    member = new XamlMember(this, "IsVertical", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_105_VolumeFaderMeter_IsVertical;
                    member.Setter = set_105_VolumeFaderMeter_IsVertical;
                    break;
                // LSSS_Player exposes one entry, a read-only observable collection of
                // PlaylistItemViewModel.
                case "PribeZa.LSSS_Player.PlaylistItems":
                    XamlUserType owner106 = (XamlUserType) GetXamlTypeByName("PribeZa.LSSS_Player");
                    member = new XamlMember(this, "PlaylistItems", "System.Collections.ObjectModel.ObservableCollection`1<PribeZa.PlaylistItemViewModel>");
                    member.Getter = get_106_LSSS_Player_PlaylistItems;
                    member.SetIsReadOnly();
                    break;
                // PlaylistItemViewModel has thirteen entries, and none is flagged. FilePath,
                // SongTitle, RowColor, PlannedSec, IsLooping, DurationSec and Highlight have
                // setters. DisplayName, NameTooltip, DurationText, LoopIconVisibility,
                // DurationTooltip and IsMissing are read-only.
                case "PribeZa.PlaylistItemViewModel.FilePath":
                    XamlUserType owner107 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "FilePath", "String");
                    member.Getter = get_107_PlaylistItemViewModel_FilePath;
                    member.Setter = set_107_PlaylistItemViewModel_FilePath;
                    break;
                case "PribeZa.PlaylistItemViewModel.DisplayName":
                    XamlUserType owner108 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    // DisplayName has no setter, so it can only be read here, while FilePath just
                    // above is writable.
                    member = new XamlMember(this, "DisplayName", "String");
                    member.Getter = get_108_PlaylistItemViewModel_DisplayName;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.PlaylistItemViewModel.SongTitle":
                    XamlUserType owner109 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "SongTitle", "String");
                    member.Getter = get_109_PlaylistItemViewModel_SongTitle;
                    member.Setter = set_109_PlaylistItemViewModel_SongTitle;
                    break;
                case "PribeZa.PlaylistItemViewModel.NameTooltip":
                    XamlUserType owner110 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "NameTooltip", "String");
                    member.Getter = get_110_PlaylistItemViewModel_NameTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.PlaylistItemViewModel.RowColor":
                    XamlUserType owner111 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    // RowColor is declared "String", so a color is passed as text rather than as a
                    // Color or Brush.
                    member = new XamlMember(this, "RowColor", "String");
                    member.Getter = get_111_PlaylistItemViewModel_RowColor;
                    member.Setter = set_111_PlaylistItemViewModel_RowColor;
                    break;
                case "PribeZa.PlaylistItemViewModel.PlannedSec":
                    XamlUserType owner112 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    // PlannedSec and DurationSec are whole seconds ("Int32"), while DurationText
                    // is a read-only string.
                    member = new XamlMember(this, "PlannedSec", "Int32");
                    member.Getter = get_112_PlaylistItemViewModel_PlannedSec;
                    member.Setter = set_112_PlaylistItemViewModel_PlannedSec;
                    break;
                case "PribeZa.PlaylistItemViewModel.IsLooping":
                    XamlUserType owner113 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "IsLooping", "Boolean");
                    member.Getter = get_113_PlaylistItemViewModel_IsLooping;
                    member.Setter = set_113_PlaylistItemViewModel_IsLooping;
                    break;
                case "PribeZa.PlaylistItemViewModel.DurationSec":
                    XamlUserType owner114 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "DurationSec", "Int32");
                    member.Getter = get_114_PlaylistItemViewModel_DurationSec;
                    member.Setter = set_114_PlaylistItemViewModel_DurationSec;
                    break;
                case "PribeZa.PlaylistItemViewModel.DurationText":
                    XamlUserType owner115 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "DurationText", "String");
                    member.Getter = get_115_PlaylistItemViewModel_DurationText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.PlaylistItemViewModel.LoopIconVisibility":
                    XamlUserType owner116 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    // LoopIconVisibility is typed "Microsoft.UI.Xaml.Visibility" and read-only.
                    // The matching IsLooping Boolean above is the writable one.
                    member = new XamlMember(this, "LoopIconVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_116_PlaylistItemViewModel_LoopIconVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.PlaylistItemViewModel.DurationTooltip":
                    XamlUserType owner117 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    member = new XamlMember(this, "DurationTooltip", "String");
                    member.Getter = get_117_PlaylistItemViewModel_DurationTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.PlaylistItemViewModel.IsMissing":
                    XamlUserType owner118 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    // IsMissing is a read-only Boolean.
                    member = new XamlMember(this, "IsMissing", "Boolean");
                    member.Getter = get_118_PlaylistItemViewModel_IsMissing;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.PlaylistItemViewModel.Highlight":
                    XamlUserType owner119 = (XamlUserType) GetXamlTypeByName("PribeZa.PlaylistItemViewModel");
                    // The type name "PribeZa.PlaylistItemViewModel.HighlightState" uses a dot
                    // before the nested type name HighlightState.
                    member = new XamlMember(this, "Highlight", "PribeZa.PlaylistItemViewModel.HighlightState");
                    member.Getter = get_119_PlaylistItemViewModel_Highlight;
                    member.Setter = set_119_PlaylistItemViewModel_Highlight;
                    break;
                // MemberWrapPanel mixes both kinds of entry: ItemWidth is flagged and writable,
                // while Columns is a read-only Int32 that is not flagged.
                case "PribeZa.MemberWrapPanel.ItemWidth":
                    XamlUserType owner120 = (XamlUserType) GetXamlTypeByName("PribeZa.MemberWrapPanel");
                    member = new XamlMember(this, "ItemWidth", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_120_MemberWrapPanel_ItemWidth;
                    member.Setter = set_120_MemberWrapPanel_ItemWidth;
                    break;
                case "PribeZa.MemberWrapPanel.Columns":
                    XamlUserType owner121 = (XamlUserType) GetXamlTypeByName("PribeZa.MemberWrapPanel");
                    member = new XamlMember(this, "Columns", "Int32");
                    member.Getter = get_121_MemberWrapPanel_Columns;
                    member.SetIsReadOnly();
                    break;
                // NetFlowHost.Member is typed as the app's RoomMemberViewModel and is flagged, so
                // a whole member view model can be assigned to it.
                case "PribeZa.NetFlowHost.Member":
                    XamlUserType owner122 = (XamlUserType) GetXamlTypeByName("PribeZa.NetFlowHost");
                    member = new XamlMember(this, "Member", "PribeZa.RoomMemberViewModel");
                    member.SetIsDependencyProperty();
                    member.Getter = get_122_NetFlowHost_Member;
                    member.Setter = set_122_NetFlowHost_Member;
                    break;
                case "PribeZa.NetFlowHost.Compact":
                    XamlUserType owner123 = (XamlUserType) GetXamlTypeByName("PribeZa.NetFlowHost");
                    member = new XamlMember(this, "Compact", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_123_NetFlowHost_Compact;
                    member.Setter = set_123_NetFlowHost_Compact;
                    break;
                // SendBar has three entries. Send and ReverbEnabled are flagged with both
                // accessors; LabelToolTip is handled differently, as the next case shows.
                case "PribeZa.SendBar.Send":
                    XamlUserType owner124 = (XamlUserType) GetXamlTypeByName("PribeZa.SendBar");
                    member = new XamlMember(this, "Send", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_124_SendBar_Send;
                    member.Setter = set_124_SendBar_Send;
                    break;
                case "PribeZa.SendBar.ReverbEnabled":
                    XamlUserType owner125 = (XamlUserType) GetXamlTypeByName("PribeZa.SendBar");
                    member = new XamlMember(this, "ReverbEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_125_SendBar_ReverbEnabled;
                    member.Setter = set_125_SendBar_ReverbEnabled;
                    break;
                // LabelToolTip is the one entry with a Setter but no Getter and no read-only mark.
                // It can be assigned through this member but has no read delegate.
                case "PribeZa.SendBar.LabelToolTip":
                    XamlUserType owner126 = (XamlUserType) GetXamlTypeByName("PribeZa.SendBar");
                    member = new XamlMember(this, "LabelToolTip", "String");
                    member.Setter = set_126_SendBar_LabelToolTip;
                    break;
                // PanBar has one entry, Pan, a flagged Double with both accessors.
                case "PribeZa.PanBar.Pan":
                    XamlUserType owner127 = (XamlUserType) GetXamlTypeByName("PribeZa.PanBar");
                    member = new XamlMember(this, "Pan", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_127_PanBar_Pan;
                    member.Setter = set_127_PanBar_Pan;
                    break;
                // BadgeWrapPanel has two writable Boolean entries, LeftAligned and SingleRow, and
                // neither is flagged.
                case "PribeZa.BadgeWrapPanel.LeftAligned":
                    XamlUserType owner128 = (XamlUserType) GetXamlTypeByName("PribeZa.BadgeWrapPanel");
                    member = new XamlMember(this, "LeftAligned", "Boolean");
                    member.Getter = get_128_BadgeWrapPanel_LeftAligned;
                    member.Setter = set_128_BadgeWrapPanel_LeftAligned;
                    break;
                case "PribeZa.BadgeWrapPanel.SingleRow":
                    XamlUserType owner129 = (XamlUserType) GetXamlTypeByName("PribeZa.BadgeWrapPanel");
                    member = new XamlMember(this, "SingleRow", "Boolean");
                    member.Getter = get_129_BadgeWrapPanel_SingleRow;
                    member.Setter = set_129_BadgeWrapPanel_SingleRow;
                    break;
                // Expander has six entries. Five are flagged and writable, including the
                // ExpandDirection enum and a HeaderTemplateSelector. TemplateSettings is read-only
                // and not flagged.
                case "Microsoft.UI.Xaml.Controls.Expander.Header":
                    XamlUserType owner130 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_130_Expander_Header;
                    member.Setter = set_130_Expander_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                    XamlUserType owner131 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new XamlMember(this, "IsExpanded", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_131_Expander_IsExpanded;
                    member.Setter = set_131_Expander_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                    XamlUserType owner132 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new XamlMember(this, "ExpandDirection", "Microsoft.UI.Xaml.Controls.ExpandDirection");
                    member.SetIsDependencyProperty();
                    member.Getter = get_132_Expander_ExpandDirection;
                    member.Setter = set_132_Expander_ExpandDirection;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                    XamlUserType owner133 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_133_Expander_HeaderTemplate;
                    member.Setter = set_133_Expander_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                    XamlUserType owner134 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    // HeaderTemplateSelector is typed DataTemplateSelector. Expander,
                    // NavigationView and TabView each register a selector member of that type.
                    member = new XamlMember(this, "HeaderTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_134_Expander_HeaderTemplateSelector;
                    member.Setter = set_134_Expander_HeaderTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                    XamlUserType owner135 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                    member.Getter = get_135_Expander_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                // RoomMessageBanner has two writable String entries, MessageText and MessageColor,
                // and neither is flagged.
                case "PribeZa.RoomMessageBanner.MessageText":
                    XamlUserType owner136 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMessageBanner");
                    member = new XamlMember(this, "MessageText", "String");
                    member.Getter = get_136_RoomMessageBanner_MessageText;
                    member.Setter = set_136_RoomMessageBanner_MessageText;
                    break;
                case "PribeZa.RoomMessageBanner.MessageColor":
                    XamlUserType owner137 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMessageBanner");
                    // MessageColor is a string, like PlaylistItemViewModel.RowColor, not a typed
                    // color.
                    member = new XamlMember(this, "MessageColor", "String");
                    member.Getter = get_137_RoomMessageBanner_MessageColor;
                    member.Setter = set_137_RoomMessageBanner_MessageColor;
                    break;
                // RoomMicFxStrip has one entry, BodyHeight, a read-only Double.
                case "PribeZa.RoomMicFxStrip.BodyHeight":
                    XamlUserType owner138 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMicFxStrip");
                    member = new XamlMember(this, "BodyHeight", "Double");
                    member.Getter = get_138_RoomMicFxStrip_BodyHeight;
                    member.SetIsReadOnly();
                    break;
                // InfoBadge has three flagged entries. IconSource and Value are writable, and
                // TemplateSettings is read-only.
                case "Microsoft.UI.Xaml.Controls.InfoBadge.IconSource":
                    XamlUserType owner139 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBadge");
                    member = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_139_InfoBadge_IconSource;
                    member.Setter = set_139_InfoBadge_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBadge.TemplateSettings":
                    XamlUserType owner140 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBadge");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_140_InfoBadge_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBadge.Value":
                    XamlUserType owner141 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBadge");
                    // InfoBadge.Value is an "Int32", while ProgressRing.Value and NumberBox.Value
                    // are "Double", so the same short name carries different types.
                    member = new XamlMember(this, "Value", "Int32");
                    member.SetIsDependencyProperty();
                    member.Getter = get_141_InfoBadge_Value;
                    member.Setter = set_141_InfoBadge_Value;
                    break;
                // TeachingTip has twenty-one entries, and each one calls SetIsDependencyProperty.
                // Only TemplateSettings lacks a setter.
                case "Microsoft.UI.Xaml.Controls.TeachingTip.Target":
                    XamlUserType owner142 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    // Target is typed FrameworkElement, the element the tip points at, so any
                    // framework element can be assigned.
                    member = new XamlMember(this, "Target", "Microsoft.UI.Xaml.FrameworkElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_142_TeachingTip_Target;
                    member.Setter = set_142_TeachingTip_Target;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.Title":
                    XamlUserType owner143 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "Title", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_143_TeachingTip_Title;
                    member.Setter = set_143_TeachingTip_Title;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.IsLightDismissEnabled":
                    XamlUserType owner144 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "IsLightDismissEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_144_TeachingTip_IsLightDismissEnabled;
                    member.Setter = set_144_TeachingTip_IsLightDismissEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonContent":
                    XamlUserType owner145 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "ActionButtonContent", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_145_TeachingTip_ActionButtonContent;
                    member.Setter = set_145_TeachingTip_ActionButtonContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonStyle":
                    XamlUserType owner146 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "ActionButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_146_TeachingTip_ActionButtonStyle;
                    member.Setter = set_146_TeachingTip_ActionButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonContent":
                    XamlUserType owner147 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "CloseButtonContent", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_147_TeachingTip_CloseButtonContent;
                    member.Setter = set_147_TeachingTip_CloseButtonContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommand":
                    XamlUserType owner148 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    // The action and close buttons each have their own ICommand and "Object"
                    // parameter entries, mirroring InfoBar's close-button pair.
                    member = new XamlMember(this, "ActionButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_148_TeachingTip_ActionButtonCommand;
                    member.Setter = set_148_TeachingTip_ActionButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommandParameter":
                    XamlUserType owner149 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "ActionButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_149_TeachingTip_ActionButtonCommandParameter;
                    member.Setter = set_149_TeachingTip_ActionButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommand":
                    XamlUserType owner150 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_150_TeachingTip_CloseButtonCommand;
                    member.Setter = set_150_TeachingTip_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommandParameter":
                    XamlUserType owner151 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "CloseButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_151_TeachingTip_CloseButtonCommandParameter;
                    member.Setter = set_151_TeachingTip_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonStyle":
                    XamlUserType owner152 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_152_TeachingTip_CloseButtonStyle;
                    member.Setter = set_152_TeachingTip_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContent":
                    XamlUserType owner153 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "HeroContent", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_153_TeachingTip_HeroContent;
                    member.Setter = set_153_TeachingTip_HeroContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContentPlacement":
                    XamlUserType owner154 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    // HeroContentPlacement, PreferredPlacement and TailVisibility are typed by
                    // their own TeachingTip enums rather than by shared ones.
                    member = new XamlMember(this, "HeroContentPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_154_TeachingTip_HeroContentPlacement;
                    member.Setter = set_154_TeachingTip_HeroContentPlacement;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.IconSource":
                    XamlUserType owner155 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_155_TeachingTip_IconSource;
                    member.Setter = set_155_TeachingTip_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.IsOpen":
                    XamlUserType owner156 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "IsOpen", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_156_TeachingTip_IsOpen;
                    member.Setter = set_156_TeachingTip_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.PlacementMargin":
                    XamlUserType owner157 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    // PlacementMargin is a Thickness, the struct whose Left, Top, Right and Bottom
                    // entries appear near the end of the switch.
                    member = new XamlMember(this, "PlacementMargin", "Microsoft.UI.Xaml.Thickness");
                    member.SetIsDependencyProperty();
                    member.Getter = get_157_TeachingTip_PlacementMargin;
                    member.Setter = set_157_TeachingTip_PlacementMargin;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.PreferredPlacement":
                    XamlUserType owner158 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "PreferredPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_158_TeachingTip_PreferredPlacement;
                    member.Setter = set_158_TeachingTip_PreferredPlacement;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.ShouldConstrainToRootBounds":
                    XamlUserType owner159 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "ShouldConstrainToRootBounds", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_159_TeachingTip_ShouldConstrainToRootBounds;
                    member.Setter = set_159_TeachingTip_ShouldConstrainToRootBounds;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.Subtitle":
                    XamlUserType owner160 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "Subtitle", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_160_TeachingTip_Subtitle;
                    member.Setter = set_160_TeachingTip_Subtitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.TailVisibility":
                    XamlUserType owner161 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "TailVisibility", "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility");
                    member.SetIsDependencyProperty();
                    member.Getter = get_161_TeachingTip_TailVisibility;
                    member.Setter = set_161_TeachingTip_TailVisibility;
                    break;
                case "Microsoft.UI.Xaml.Controls.TeachingTip.TemplateSettings":
                    XamlUserType owner162 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_162_TeachingTip_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                // LSSS_Room.Members is a read-only observable collection of RoomMemberViewModel.
                // Each item's members are the long block of cases that follows.
                case "PribeZa.LSSS_Room.Members":
                    XamlUserType owner163 = (XamlUserType) GetXamlTypeByName("PribeZa.LSSS_Room");
                    member = new XamlMember(this, "Members", "System.Collections.ObjectModel.ObservableCollection`1<PribeZa.RoomMemberViewModel>");
                    member.Getter = get_163_LSSS_Room_Members;
                    member.SetIsReadOnly();
                    break;
                // No RoomMemberViewModel entry calls SetIsDependencyProperty. Most of them are
                // read-only layout, visibility, text or brush values. The writable ones are the
                // flags, volumes, pan, sends and status texts that carry a setter.
                case "PribeZa.RoomMemberViewModel.IsDummy":
                    XamlUserType owner164 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsDummy", "Boolean");
                    member.Getter = get_164_RoomMemberViewModel_IsDummy;
                    member.Setter = set_164_RoomMemberViewModel_IsDummy;
                    break;
                case "PribeZa.RoomMemberViewModel.IsSelf":
                    XamlUserType owner165 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsSelf", "Boolean");
                    member.Getter = get_165_RoomMemberViewModel_IsSelf;
                    member.Setter = set_165_RoomMemberViewModel_IsSelf;
                    break;
                case "PribeZa.RoomMemberViewModel.NameLook":
                    XamlUserType owner166 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // NameLook is typed with the app's "PribeZa.MemberNameLook" and has no setter.
                    member = new XamlMember(this, "NameLook", "PribeZa.MemberNameLook");
                    member.Getter = get_166_RoomMemberViewModel_NameLook;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfOnlyVisibility":
                    XamlUserType owner167 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Entries ending in Visibility are typed "Microsoft.UI.Xaml.Visibility" and
                    // read-only, so their values are read here and cannot be set through these
                    // members.
                    member = new XamlMember(this, "SelfOnlyVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_167_RoomMemberViewModel_SelfOnlyVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.PeerOnlyVisibility":
                    XamlUserType owner168 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "PeerOnlyVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_168_RoomMemberViewModel_PeerOnlyVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IndividualFxVisibility":
                    XamlUserType owner169 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IndividualFxVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_169_RoomMemberViewModel_IndividualFxVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SingleVolumeVisibility":
                    XamlUserType owner170 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SingleVolumeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_170_RoomMemberViewModel_SingleVolumeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SeparateVolumeVisibility":
                    XamlUserType owner171 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SeparateVolumeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_171_RoomMemberViewModel_SeparateVolumeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.VolumePanelVerticalAlignment":
                    XamlUserType owner172 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // The alignment is the VerticalAlignment enum from Microsoft.UI.Xaml,
                    // read-only like the other layout values of this view model.
                    member = new XamlMember(this, "VolumePanelVerticalAlignment", "Microsoft.UI.Xaml.VerticalAlignment");
                    member.Getter = get_172_RoomMemberViewModel_VolumePanelVerticalAlignment;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CardPadding":
                    XamlUserType owner173 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // CardPadding, NetFlowMargin and SyncCorrectionUnitMargin are Thickness values
                    // with no setter.
                    member = new XamlMember(this, "CardPadding", "Microsoft.UI.Xaml.Thickness");
                    member.Getter = get_173_RoomMemberViewModel_CardPadding;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.AvatarSize":
                    XamlUserType owner174 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "AvatarSize", "Double");
                    member.Getter = get_174_RoomMemberViewModel_AvatarSize;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.AvatarColumnWidth":
                    XamlUserType owner175 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // AvatarColumnWidth, NameColumnWidth, PanColumnWidth and ReverbColumnWidth are
                    // GridLength values, read-only here.
                    member = new XamlMember(this, "AvatarColumnWidth", "Microsoft.UI.Xaml.GridLength");
                    member.Getter = get_175_RoomMemberViewModel_AvatarColumnWidth;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NameColumnWidth":
                    XamlUserType owner176 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NameColumnWidth", "Microsoft.UI.Xaml.GridLength");
                    member.Getter = get_176_RoomMemberViewModel_NameColumnWidth;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NameColumnSpan":
                    XamlUserType owner177 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Column span, max lines and grid row or column positions are "Int32" and
                    // read-only.
                    member = new XamlMember(this, "NameColumnSpan", "Int32");
                    member.Getter = get_177_RoomMemberViewModel_NameColumnSpan;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NameMaxLines":
                    XamlUserType owner178 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NameMaxLines", "Int32");
                    member.Getter = get_178_RoomMemberViewModel_NameMaxLines;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BadgesSingleRow":
                    XamlUserType owner179 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // BadgesSingleRow is a read-only Boolean, while BadgeWrapPanel.SingleRow above
                    // is writable.
                    member = new XamlMember(this, "BadgesSingleRow", "Boolean");
                    member.Getter = get_179_RoomMemberViewModel_BadgesSingleRow;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MuteIconSize":
                    XamlUserType owner180 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MuteIconSize", "Double");
                    member.Getter = get_180_RoomMemberViewModel_MuteIconSize;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfMuteGlyphSize":
                    XamlUserType owner181 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfMuteGlyphSize", "Double");
                    member.Getter = get_181_RoomMemberViewModel_SelfMuteGlyphSize;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MuteGridRow":
                    XamlUserType owner182 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MuteGridRow", "Int32");
                    member.Getter = get_182_RoomMemberViewModel_MuteGridRow;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MuteGridColumn":
                    XamlUserType owner183 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MuteGridColumn", "Int32");
                    member.Getter = get_183_RoomMemberViewModel_MuteGridColumn;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.GainGridRow":
                    XamlUserType owner184 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "GainGridRow", "Int32");
                    member.Getter = get_184_RoomMemberViewModel_GainGridRow;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.GainGridColumn":
                    XamlUserType owner185 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "GainGridColumn", "Int32");
                    member.Getter = get_185_RoomMemberViewModel_GainGridColumn;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.GainGridColumnSpan":
                    XamlUserType owner186 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "GainGridColumnSpan", "Int32");
                    member.Getter = get_186_RoomMemberViewModel_GainGridColumnSpan;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CardMeterHeight":
                    XamlUserType owner187 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "CardMeterHeight", "Double");
                    member.Getter = get_187_RoomMemberViewModel_CardMeterHeight;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.ShowFaderTicks":
                    XamlUserType owner188 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "ShowFaderTicks", "Boolean");
                    member.Getter = get_188_RoomMemberViewModel_ShowFaderTicks;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CommBarsVisibility":
                    XamlUserType owner189 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "CommBarsVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_189_RoomMemberViewModel_CommBarsVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetFlowCompact":
                    XamlUserType owner190 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetFlowCompact", "Boolean");
                    member.Getter = get_190_RoomMemberViewModel_NetFlowCompact;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetFlowMargin":
                    XamlUserType owner191 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetFlowMargin", "Microsoft.UI.Xaml.Thickness");
                    member.Getter = get_191_RoomMemberViewModel_NetFlowMargin;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetFlowHeight":
                    XamlUserType owner192 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetFlowHeight", "Double");
                    member.Getter = get_192_RoomMemberViewModel_NetFlowHeight;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncButtonHeight":
                    XamlUserType owner193 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncButtonHeight", "Double");
                    member.Getter = get_193_RoomMemberViewModel_SyncButtonHeight;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncStackOrientation":
                    XamlUserType owner194 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // SyncStackOrientation and SyncCorrectionOrientation use the Controls
                    // Orientation enum and are read-only.
                    member = new XamlMember(this, "SyncStackOrientation", "Microsoft.UI.Xaml.Controls.Orientation");
                    member.Getter = get_194_RoomMemberViewModel_SyncStackOrientation;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncStackSpacing":
                    XamlUserType owner195 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncStackSpacing", "Double");
                    member.Getter = get_195_RoomMemberViewModel_SyncStackSpacing;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionOrientation":
                    XamlUserType owner196 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionOrientation", "Microsoft.UI.Xaml.Controls.Orientation");
                    member.Getter = get_196_RoomMemberViewModel_SyncCorrectionOrientation;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionWidth":
                    XamlUserType owner197 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionWidth", "Double");
                    member.Getter = get_197_RoomMemberViewModel_SyncCorrectionWidth;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionLabelFontSize":
                    XamlUserType owner198 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Font sizes and line heights here are read-only Doubles.
                    member = new XamlMember(this, "SyncCorrectionLabelFontSize", "Double");
                    member.Getter = get_198_RoomMemberViewModel_SyncCorrectionLabelFontSize;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionValueFontSize":
                    XamlUserType owner199 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionValueFontSize", "Double");
                    member.Getter = get_199_RoomMemberViewModel_SyncCorrectionValueFontSize;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionLabelLineHeight":
                    XamlUserType owner200 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionLabelLineHeight", "Double");
                    member.Getter = get_200_RoomMemberViewModel_SyncCorrectionLabelLineHeight;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionValueLineHeight":
                    XamlUserType owner201 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionValueLineHeight", "Double");
                    member.Getter = get_201_RoomMemberViewModel_SyncCorrectionValueLineHeight;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionUnitMargin":
                    XamlUserType owner202 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionUnitMargin", "Microsoft.UI.Xaml.Thickness");
                    member.Getter = get_202_RoomMemberViewModel_SyncCorrectionUnitMargin;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfMonitorGlyph":
                    XamlUserType owner203 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // SelfMonitorGlyph is one of the few writable entries in this block; a String
                    // getter and setter are both attached.
                    member = new XamlMember(this, "SelfMonitorGlyph", "String");
                    member.Getter = get_203_RoomMemberViewModel_SelfMonitorGlyph;
                    member.Setter = set_203_RoomMemberViewModel_SelfMonitorGlyph;
                    break;
                case "PribeZa.RoomMemberViewModel.Name":
                    XamlUserType owner204 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Name, UserId and FigureUrl can be written; IconUrl, AvatarSource and
                    // AvatarBackground that follow are read-only.
                    member = new XamlMember(this, "Name", "String");
                    member.Getter = get_204_RoomMemberViewModel_Name;
                    member.Setter = set_204_RoomMemberViewModel_Name;
                    break;
                case "PribeZa.RoomMemberViewModel.UserId":
                    XamlUserType owner205 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "UserId", "String");
                    member.Getter = get_205_RoomMemberViewModel_UserId;
                    member.Setter = set_205_RoomMemberViewModel_UserId;
                    break;
                case "PribeZa.RoomMemberViewModel.FigureUrl":
                    XamlUserType owner206 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "FigureUrl", "String");
                    member.Getter = get_206_RoomMemberViewModel_FigureUrl;
                    member.Setter = set_206_RoomMemberViewModel_FigureUrl;
                    break;
                case "PribeZa.RoomMemberViewModel.IconUrl":
                    XamlUserType owner207 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IconUrl", "String");
                    member.Getter = get_207_RoomMemberViewModel_IconUrl;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.AvatarSource":
                    XamlUserType owner208 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // AvatarSource is typed as the ImageSource base class, whereas MuteIcon
                    // further down is typed as the concrete BitmapImage.
                    member = new XamlMember(this, "AvatarSource", "Microsoft.UI.Xaml.Media.ImageSource");
                    member.Getter = get_208_RoomMemberViewModel_AvatarSource;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.AvatarBackground":
                    XamlUserType owner209 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "AvatarBackground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_209_RoomMemberViewModel_AvatarBackground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsMuted":
                    XamlUserType owner210 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // IsMuted is writable, while IsUnmuted right after is only read, so only
                    // IsMuted can be set through this view model's members.
                    member = new XamlMember(this, "IsMuted", "Boolean");
                    member.Getter = get_210_RoomMemberViewModel_IsMuted;
                    member.Setter = set_210_RoomMemberViewModel_IsMuted;
                    break;
                case "PribeZa.RoomMemberViewModel.IsUnmuted":
                    XamlUserType owner211 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsUnmuted", "Boolean");
                    member.Getter = get_211_RoomMemberViewModel_IsUnmuted;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MuteIcon":
                    XamlUserType owner212 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // MuteIcon names the concrete "Microsoft.UI.Xaml.Media.Imaging.BitmapImage"
                    // class, not the ImageSource base.
                    member = new XamlMember(this, "MuteIcon", "Microsoft.UI.Xaml.Media.Imaging.BitmapImage");
                    member.Getter = get_212_RoomMemberViewModel_MuteIcon;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.Volume":
                    XamlUserType owner213 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Volume, BroadcastVolume, Pan and ReverbSend are writable Doubles. Unlike
                    // VolumeFaderMeter.Volume, Pan on PanBar, and SendBar.Send, none of them is
                    // flagged.
                    member = new XamlMember(this, "Volume", "Double");
                    member.Getter = get_213_RoomMemberViewModel_Volume;
                    member.Setter = set_213_RoomMemberViewModel_Volume;
                    break;
                case "PribeZa.RoomMemberViewModel.BroadcastVolume":
                    XamlUserType owner214 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BroadcastVolume", "Double");
                    member.Getter = get_214_RoomMemberViewModel_BroadcastVolume;
                    member.Setter = set_214_RoomMemberViewModel_BroadcastVolume;
                    break;
                case "PribeZa.RoomMemberViewModel.Pan":
                    XamlUserType owner215 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "Pan", "Double");
                    member.Getter = get_215_RoomMemberViewModel_Pan;
                    member.Setter = set_215_RoomMemberViewModel_Pan;
                    break;
                case "PribeZa.RoomMemberViewModel.ReverbSend":
                    XamlUserType owner216 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "ReverbSend", "Double");
                    member.Getter = get_216_RoomMemberViewModel_ReverbSend;
                    member.Setter = set_216_RoomMemberViewModel_ReverbSend;
                    break;
                case "PribeZa.RoomMemberViewModel.EqBadgeForeground":
                    XamlUserType owner217 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // EqBadgeForeground and the other Brush-typed members of this view model are
                    // read-only.
                    member = new XamlMember(this, "EqBadgeForeground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_217_RoomMemberViewModel_EqBadgeForeground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsBgmBroadcastEditable":
                    XamlUserType owner218 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // The Bgm editable and linked flags are read-only Booleans, while BgmVolume
                    // and BgmBroadcastVolume below are writable.
                    member = new XamlMember(this, "IsBgmBroadcastEditable", "Boolean");
                    member.Getter = get_218_RoomMemberViewModel_IsBgmBroadcastEditable;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmBroadcastLaneToolTip":
                    XamlUserType owner219 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmBroadcastLaneToolTip", "String");
                    member.Getter = get_219_RoomMemberViewModel_BgmBroadcastLaneToolTip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmVolumeSectionVisibility":
                    XamlUserType owner220 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmVolumeSectionVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_220_RoomMemberViewModel_BgmVolumeSectionVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmVolumeLinked":
                    XamlUserType owner221 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmVolumeLinked", "Boolean");
                    member.Getter = get_221_RoomMemberViewModel_BgmVolumeLinked;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsBgmVolumeEditable":
                    XamlUserType owner222 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsBgmVolumeEditable", "Boolean");
                    member.Getter = get_222_RoomMemberViewModel_IsBgmVolumeEditable;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmVolume":
                    XamlUserType owner223 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmVolume", "Double");
                    member.Getter = get_223_RoomMemberViewModel_BgmVolume;
                    member.Setter = set_223_RoomMemberViewModel_BgmVolume;
                    break;
                case "PribeZa.RoomMemberViewModel.BgmBroadcastVolume":
                    XamlUserType owner224 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmBroadcastVolume", "Double");
                    member.Getter = get_224_RoomMemberViewModel_BgmBroadcastVolume;
                    member.Setter = set_224_RoomMemberViewModel_BgmBroadcastVolume;
                    break;
                case "PribeZa.RoomMemberViewModel.BgmLevel":
                    XamlUserType owner225 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // BgmLevel and the meter levels around it are read-only Doubles, so each value
                    // comes only from its getter.
                    member = new XamlMember(this, "BgmLevel", "Double");
                    member.Getter = get_225_RoomMemberViewModel_BgmLevel;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmMeterLevelTop":
                    XamlUserType owner226 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmMeterLevelTop", "Double");
                    member.Getter = get_226_RoomMemberViewModel_BgmMeterLevelTop;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmMeterLevelR":
                    XamlUserType owner227 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmMeterLevelR", "Double");
                    member.Getter = get_227_RoomMemberViewModel_BgmMeterLevelR;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsBgmStereoLevel":
                    XamlUserType owner228 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsBgmStereoLevel", "Boolean");
                    member.Getter = get_228_RoomMemberViewModel_IsBgmStereoLevel;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BgmBroadcastLevel":
                    XamlUserType owner229 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmBroadcastLevel", "Double");
                    member.Getter = get_229_RoomMemberViewModel_BgmBroadcastLevel;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.ReverbEnabled":
                    XamlUserType owner230 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // ReverbEnabled here is a plain writable Boolean. SendBar.ReverbEnabled is
                    // also writable but is flagged as a dependency property.
                    member = new XamlMember(this, "ReverbEnabled", "Boolean");
                    member.Getter = get_230_RoomMemberViewModel_ReverbEnabled;
                    member.Setter = set_230_RoomMemberViewModel_ReverbEnabled;
                    break;
                case "PribeZa.RoomMemberViewModel.LatencyLineText":
                    XamlUserType owner231 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LatencyLineText", "String");
                    member.Getter = get_231_RoomMemberViewModel_LatencyLineText;
                    member.Setter = set_231_RoomMemberViewModel_LatencyLineText;
                    break;
                case "PribeZa.RoomMemberViewModel.FlowTx":
                    XamlUserType owner232 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // FlowTx and FlowRx share the app type "PribeZa.NetFlowSeries" and are
                    // read-only.
                    member = new XamlMember(this, "FlowTx", "PribeZa.NetFlowSeries");
                    member.Getter = get_232_RoomMemberViewModel_FlowTx;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.FlowRx":
                    XamlUserType owner233 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "FlowRx", "PribeZa.NetFlowSeries");
                    member.Getter = get_233_RoomMemberViewModel_FlowRx;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.FlowOutage":
                    XamlUserType owner234 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "FlowOutage", "Boolean");
                    member.Getter = get_234_RoomMemberViewModel_FlowOutage;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TxBufferMsText":
                    XamlUserType owner235 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // TxBufferMsText, TxNetworkMsText, RxBufferMsText and CommsStateText are
                    // writable Strings. RxNetworkMsText further down is another writable member of
                    // the same kind.
                    member = new XamlMember(this, "TxBufferMsText", "String");
                    member.Getter = get_235_RoomMemberViewModel_TxBufferMsText;
                    member.Setter = set_235_RoomMemberViewModel_TxBufferMsText;
                    break;
                case "PribeZa.RoomMemberViewModel.TxNetworkMsText":
                    XamlUserType owner236 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "TxNetworkMsText", "String");
                    member.Getter = get_236_RoomMemberViewModel_TxNetworkMsText;
                    member.Setter = set_236_RoomMemberViewModel_TxNetworkMsText;
                    break;
                case "PribeZa.RoomMemberViewModel.RxBufferMsText":
                    XamlUserType owner237 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "RxBufferMsText", "String");
                    member.Getter = get_237_RoomMemberViewModel_RxBufferMsText;
                    member.Setter = set_237_RoomMemberViewModel_RxBufferMsText;
                    break;
                case "PribeZa.RoomMemberViewModel.CommsStateText":
                    XamlUserType owner238 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "CommsStateText", "String");
                    member.Getter = get_238_RoomMemberViewModel_CommsStateText;
                    member.Setter = set_238_RoomMemberViewModel_CommsStateText;
                    break;
                case "PribeZa.RoomMemberViewModel.CommsStateToolTip":
                    XamlUserType owner239 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // CommsStateToolTip is read-only, while CommsStateText just before is
                    // writable.
                    member = new XamlMember(this, "CommsStateToolTip", "String");
                    member.Getter = get_239_RoomMemberViewModel_CommsStateToolTip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CommsStateForeground":
                    XamlUserType owner240 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "CommsStateForeground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_240_RoomMemberViewModel_CommsStateForeground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CommsTxIconVisibility":
                    XamlUserType owner241 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "CommsTxIconVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_241_RoomMemberViewModel_CommsTxIconVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CommsRxIconVisibility":
                    XamlUserType owner242 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "CommsRxIconVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_242_RoomMemberViewModel_CommsRxIconVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipHeadText":
                    XamlUserType owner243 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Every NetTip entry is read-only. The head, Tx, Rx, latency and RTT texts are
                    // Strings, and the matching Visibility entries control their display.
                    member = new XamlMember(this, "NetTipHeadText", "String");
                    member.Getter = get_243_RoomMemberViewModel_NetTipHeadText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipHeadNote":
                    XamlUserType owner244 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipHeadNote", "String");
                    member.Getter = get_244_RoomMemberViewModel_NetTipHeadNote;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipHeadNoteVisibility":
                    XamlUserType owner245 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipHeadNoteVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_245_RoomMemberViewModel_NetTipHeadNoteVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipTxText":
                    XamlUserType owner246 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipTxText", "String");
                    member.Getter = get_246_RoomMemberViewModel_NetTipTxText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipRxText":
                    XamlUserType owner247 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipRxText", "String");
                    member.Getter = get_247_RoomMemberViewModel_NetTipRxText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipTxVisibility":
                    XamlUserType owner248 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipTxVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_248_RoomMemberViewModel_NetTipTxVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipRxVisibility":
                    XamlUserType owner249 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipRxVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_249_RoomMemberViewModel_NetTipRxVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipTxLatencyText":
                    XamlUserType owner250 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipTxLatencyText", "String");
                    member.Getter = get_250_RoomMemberViewModel_NetTipTxLatencyText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipRxLatencyText":
                    XamlUserType owner251 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipRxLatencyText", "String");
                    member.Getter = get_251_RoomMemberViewModel_NetTipRxLatencyText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipRttText":
                    XamlUserType owner252 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipRttText", "String");
                    member.Getter = get_252_RoomMemberViewModel_NetTipRttText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipAudioRttText":
                    XamlUserType owner253 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipAudioRttText", "String");
                    member.Getter = get_253_RoomMemberViewModel_NetTipAudioRttText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetTipRequestVisibility":
                    XamlUserType owner254 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetTipRequestVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_254_RoomMemberViewModel_NetTipRequestVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TxValueBackground":
                    XamlUserType owner255 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // TxValueBackground, TxValueForeground, RxValueBackground and
                    // RxValueForeground are read-only Brushes.
                    member = new XamlMember(this, "TxValueBackground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_255_RoomMemberViewModel_TxValueBackground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TxValueForeground":
                    XamlUserType owner256 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "TxValueForeground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_256_RoomMemberViewModel_TxValueForeground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.RxValueBackground":
                    XamlUserType owner257 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "RxValueBackground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_257_RoomMemberViewModel_RxValueBackground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.RxValueForeground":
                    XamlUserType owner258 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "RxValueForeground", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_258_RoomMemberViewModel_RxValueForeground;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.RevertRemoteRequestText":
                    XamlUserType owner259 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // RevertRemoteRequestText is writable, and its Visibility partner right after
                    // is read-only.
                    member = new XamlMember(this, "RevertRemoteRequestText", "String");
                    member.Getter = get_259_RoomMemberViewModel_RevertRemoteRequestText;
                    member.Setter = set_259_RoomMemberViewModel_RevertRemoteRequestText;
                    break;
                case "PribeZa.RoomMemberViewModel.RevertRemoteRequestVisibility":
                    XamlUserType owner260 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "RevertRemoteRequestVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_260_RoomMemberViewModel_RevertRemoteRequestVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.RxNetworkMsText":
                    XamlUserType owner261 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // RxNetworkMsText is a writable String placed after the revert entries. Case
                    // order does not matter to the switch, so it still matches like its neighbors.
                    member = new XamlMember(this, "RxNetworkMsText", "String");
                    member.Getter = get_261_RoomMemberViewModel_RxNetworkMsText;
                    member.Setter = set_261_RoomMemberViewModel_RxNetworkMsText;
                    break;
                case "PribeZa.RoomMemberViewModel.PanVisibility":
                    XamlUserType owner262 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "PanVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_262_RoomMemberViewModel_PanVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.PanColumnWidth":
                    XamlUserType owner263 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "PanColumnWidth", "Microsoft.UI.Xaml.GridLength");
                    member.Getter = get_263_RoomMemberViewModel_PanColumnWidth;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.ReverbColumnWidth":
                    XamlUserType owner264 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "ReverbColumnWidth", "Microsoft.UI.Xaml.GridLength");
                    member.Getter = get_264_RoomMemberViewModel_ReverbColumnWidth;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MicOffsetText":
                    XamlUserType owner265 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // MicOffsetText is writable, while RttBottomText right after is read-only.
                    member = new XamlMember(this, "MicOffsetText", "String");
                    member.Getter = get_265_RoomMemberViewModel_MicOffsetText;
                    member.Setter = set_265_RoomMemberViewModel_MicOffsetText;
                    break;
                case "PribeZa.RoomMemberViewModel.RttBottomText":
                    XamlUserType owner266 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "RttBottomText", "String");
                    member.Getter = get_266_RoomMemberViewModel_RttBottomText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsSynced":
                    XamlUserType owner267 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // IsSynced is writable, while the SyncCorrection text, visibility and tooltip
                    // entries after it are read-only.
                    member = new XamlMember(this, "IsSynced", "Boolean");
                    member.Getter = get_267_RoomMemberViewModel_IsSynced;
                    member.Setter = set_267_RoomMemberViewModel_IsSynced;
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionText":
                    XamlUserType owner268 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionText", "String");
                    member.Getter = get_268_RoomMemberViewModel_SyncCorrectionText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionVisibility":
                    XamlUserType owner269 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_269_RoomMemberViewModel_SyncCorrectionVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncCorrectionToolTip":
                    XamlUserType owner270 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncCorrectionToolTip", "String");
                    member.Getter = get_270_RoomMemberViewModel_SyncCorrectionToolTip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.LpcBypassActive":
                    XamlUserType owner271 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // Each of LpcBypassActive, IsRoomOwner and Ipv6RouteActive is a writable
                    // Boolean followed by a read-only Visibility entry.
                    member = new XamlMember(this, "LpcBypassActive", "Boolean");
                    member.Getter = get_271_RoomMemberViewModel_LpcBypassActive;
                    member.Setter = set_271_RoomMemberViewModel_LpcBypassActive;
                    break;
                case "PribeZa.RoomMemberViewModel.LpcBypassVisibility":
                    XamlUserType owner272 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LpcBypassVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_272_RoomMemberViewModel_LpcBypassVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsRoomOwner":
                    XamlUserType owner273 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsRoomOwner", "Boolean");
                    member.Getter = get_273_RoomMemberViewModel_IsRoomOwner;
                    member.Setter = set_273_RoomMemberViewModel_IsRoomOwner;
                    break;
                case "PribeZa.RoomMemberViewModel.OwnerBadgeVisibility":
                    XamlUserType owner274 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "OwnerBadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_274_RoomMemberViewModel_OwnerBadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.Ipv6RouteActive":
                    XamlUserType owner275 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "Ipv6RouteActive", "Boolean");
                    member.Getter = get_275_RoomMemberViewModel_Ipv6RouteActive;
                    member.Setter = set_275_RoomMemberViewModel_Ipv6RouteActive;
                    break;
                case "PribeZa.RoomMemberViewModel.Ipv6BadgeVisibility":
                    XamlUserType owner276 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "Ipv6BadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_276_RoomMemberViewModel_Ipv6BadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.RelayBadgeTooltip":
                    XamlUserType owner277 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // The Relay, Lan, Interface, Mic and Network badge entries are all read-only.
                    // Their texts and tooltips are Strings and their visibilities are Visibility
                    // values.
                    member = new XamlMember(this, "RelayBadgeTooltip", "String");
                    member.Getter = get_277_RoomMemberViewModel_RelayBadgeTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.RelayBadgeVisibility":
                    XamlUserType owner278 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "RelayBadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_278_RoomMemberViewModel_RelayBadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.LanBadgeText":
                    XamlUserType owner279 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LanBadgeText", "String");
                    member.Getter = get_279_RoomMemberViewModel_LanBadgeText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.LanBadgeTooltip":
                    XamlUserType owner280 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LanBadgeTooltip", "String");
                    member.Getter = get_280_RoomMemberViewModel_LanBadgeTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.LanBadgeNormalVisibility":
                    XamlUserType owner281 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LanBadgeNormalVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_281_RoomMemberViewModel_LanBadgeNormalVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.LanBadgeWarnVisibility":
                    XamlUserType owner282 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LanBadgeWarnVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_282_RoomMemberViewModel_LanBadgeWarnVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.InterfaceBadgeVisibility":
                    XamlUserType owner283 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "InterfaceBadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_283_RoomMemberViewModel_InterfaceBadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.InterfaceBadgeText":
                    XamlUserType owner284 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "InterfaceBadgeText", "String");
                    member.Getter = get_284_RoomMemberViewModel_InterfaceBadgeText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.InterfaceBadgeTooltip":
                    XamlUserType owner285 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "InterfaceBadgeTooltip", "String");
                    member.Getter = get_285_RoomMemberViewModel_InterfaceBadgeTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MicBadgeVisibility":
                    XamlUserType owner286 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MicBadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_286_RoomMemberViewModel_MicBadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MicBadgeText":
                    XamlUserType owner287 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MicBadgeText", "String");
                    member.Getter = get_287_RoomMemberViewModel_MicBadgeText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MicBadgeTooltip":
                    XamlUserType owner288 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MicBadgeTooltip", "String");
                    member.Getter = get_288_RoomMemberViewModel_MicBadgeTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetworkBadgeNormalVisibility":
                    XamlUserType owner289 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetworkBadgeNormalVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_289_RoomMemberViewModel_NetworkBadgeNormalVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetworkBadgeWarnVisibility":
                    XamlUserType owner290 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetworkBadgeWarnVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_290_RoomMemberViewModel_NetworkBadgeWarnVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetworkBadgeText":
                    XamlUserType owner291 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetworkBadgeText", "String");
                    member.Getter = get_291_RoomMemberViewModel_NetworkBadgeText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.NetworkBadgeTooltip":
                    XamlUserType owner292 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "NetworkBadgeTooltip", "String");
                    member.Getter = get_292_RoomMemberViewModel_NetworkBadgeTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.FamilyMismatchActive":
                    XamlUserType owner293 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // FamilyMismatchActive is a read-only Boolean, unlike LpcBypassActive and
                    // Ipv6RouteActive above, which have setters.
                    member = new XamlMember(this, "FamilyMismatchActive", "Boolean");
                    member.Getter = get_293_RoomMemberViewModel_FamilyMismatchActive;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.FamilyMismatchVisibility":
                    XamlUserType owner294 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "FamilyMismatchVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_294_RoomMemberViewModel_FamilyMismatchVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SampleRateMismatchToolTip":
                    XamlUserType owner295 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // SampleRateMismatchToolTip and SampleRateMismatchVisibility are read-only.
                    member = new XamlMember(this, "SampleRateMismatchToolTip", "String");
                    member.Getter = get_295_RoomMemberViewModel_SampleRateMismatchToolTip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SampleRateMismatchVisibility":
                    XamlUserType owner296 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SampleRateMismatchVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_296_RoomMemberViewModel_SampleRateMismatchVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncButtonVisibility":
                    XamlUserType owner297 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncButtonVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_297_RoomMemberViewModel_SyncButtonVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncButtonToolTip":
                    XamlUserType owner298 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SyncButtonToolTip", "String");
                    member.Getter = get_298_RoomMemberViewModel_SyncButtonToolTip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SyncButtonOpacity":
                    XamlUserType owner299 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // SyncButtonOpacity is a read-only Double. Opacity values conventionally run
                    // from 0 to 1.
                    member = new XamlMember(this, "SyncButtonOpacity", "Double");
                    member.Getter = get_299_RoomMemberViewModel_SyncButtonOpacity;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsBgmPlaying":
                    XamlUserType owner300 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // IsBgmPlaying is writable, while the Bgm and Transfer badge entries after it
                    // are read-only.
                    member = new XamlMember(this, "IsBgmPlaying", "Boolean");
                    member.Getter = get_300_RoomMemberViewModel_IsBgmPlaying;
                    member.Setter = set_300_RoomMemberViewModel_IsBgmPlaying;
                    break;
                case "PribeZa.RoomMemberViewModel.BgmBadgeVisibility":
                    XamlUserType owner301 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BgmBadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_301_RoomMemberViewModel_BgmBadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TransferBadgeText":
                    XamlUserType owner302 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "TransferBadgeText", "String");
                    member.Getter = get_302_RoomMemberViewModel_TransferBadgeText;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TransferBadgeTooltip":
                    XamlUserType owner303 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "TransferBadgeTooltip", "String");
                    member.Getter = get_303_RoomMemberViewModel_TransferBadgeTooltip;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TransferBadgeVisibility":
                    XamlUserType owner304 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "TransferBadgeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_304_RoomMemberViewModel_TransferBadgeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.LocalBgmNoticeVisibility":
                    XamlUserType owner305 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "LocalBgmNoticeVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_305_RoomMemberViewModel_LocalBgmNoticeVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.CanManageMembers":
                    XamlUserType owner306 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // CanManageMembers is writable, and ManageMembersVisibility right after is
                    // read-only.
                    member = new XamlMember(this, "CanManageMembers", "Boolean");
                    member.Getter = get_306_RoomMemberViewModel_CanManageMembers;
                    member.Setter = set_306_RoomMemberViewModel_CanManageMembers;
                    break;
                case "PribeZa.RoomMemberViewModel.ManageMembersVisibility":
                    XamlUserType owner307 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "ManageMembersVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_307_RoomMemberViewModel_ManageMembersVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.Level":
                    XamlUserType owner308 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // RoomMemberViewModel.Level is read-only, whereas VolumeFaderMeter.Level above
                    // has a setter. The short name alone does not decide the access.
                    member = new XamlMember(this, "Level", "Double");
                    member.Getter = get_308_RoomMemberViewModel_Level;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MeterLevelTop":
                    XamlUserType owner309 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MeterLevelTop", "Double");
                    member.Getter = get_309_RoomMemberViewModel_MeterLevelTop;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.MeterLevelR":
                    XamlUserType owner310 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "MeterLevelR", "Double");
                    member.Getter = get_310_RoomMemberViewModel_MeterLevelR;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsStereoLevel":
                    XamlUserType owner311 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsStereoLevel", "Boolean");
                    member.Getter = get_311_RoomMemberViewModel_IsStereoLevel;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.BroadcastLevel":
                    XamlUserType owner312 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "BroadcastLevel", "Double");
                    member.Getter = get_312_RoomMemberViewModel_BroadcastLevel;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.TailVisibility":
                    XamlUserType owner313 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "TailVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_313_RoomMemberViewModel_TailVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfBgmRowVisibility":
                    XamlUserType owner314 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    // The SelfBgm and SelfApp row entries are all read-only, through
                    // SelfAppLevelR, the last RoomMemberViewModel case.
                    member = new XamlMember(this, "SelfBgmRowVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_314_RoomMemberViewModel_SelfBgmRowVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfAppRowVisibility":
                    XamlUserType owner315 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfAppRowVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_315_RoomMemberViewModel_SelfAppRowVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfBgmVolume":
                    XamlUserType owner316 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfBgmVolume", "Double");
                    member.Getter = get_316_RoomMemberViewModel_SelfBgmVolume;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfBgmLevelTop":
                    XamlUserType owner317 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfBgmLevelTop", "Double");
                    member.Getter = get_317_RoomMemberViewModel_SelfBgmLevelTop;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfBgmLevelR":
                    XamlUserType owner318 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfBgmLevelR", "Double");
                    member.Getter = get_318_RoomMemberViewModel_SelfBgmLevelR;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.IsSelfBgmStereo":
                    XamlUserType owner319 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "IsSelfBgmStereo", "Boolean");
                    member.Getter = get_319_RoomMemberViewModel_IsSelfBgmStereo;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfAppVolume":
                    XamlUserType owner320 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfAppVolume", "Double");
                    member.Getter = get_320_RoomMemberViewModel_SelfAppVolume;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfAppLevel":
                    XamlUserType owner321 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfAppLevel", "Double");
                    member.Getter = get_321_RoomMemberViewModel_SelfAppLevel;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.RoomMemberViewModel.SelfAppLevelR":
                    XamlUserType owner322 = (XamlUserType) GetXamlTypeByName("PribeZa.RoomMemberViewModel");
                    member = new XamlMember(this, "SelfAppLevelR", "Double");
                    member.Getter = get_322_RoomMemberViewModel_SelfAppLevelR;
                    member.SetIsReadOnly();
                    break;
                // LSSS_Room.RemoteDiagnosisFindings is a read-only observable collection of
                // RemoteDiagnosisFindingViewModel, whose members follow.
                case "PribeZa.LSSS_Room.RemoteDiagnosisFindings":
                    XamlUserType owner323 = (XamlUserType) GetXamlTypeByName("PribeZa.LSSS_Room");
                    member = new XamlMember(this, "RemoteDiagnosisFindings", "System.Collections.ObjectModel.ObservableCollection`1<PribeZa.RemoteDiagnosisFindingViewModel>");
                    member.Getter = get_323_LSSS_Room_RemoteDiagnosisFindings;
                    member.SetIsReadOnly();
                    break;
                // RemoteDiagnosisFindingViewModel has five entries, and none is flagged. Severity,
                // Title, Detail and SuggestedAction are writable Strings; Brush is read-only.
                case "PribeZa.RemoteDiagnosisFindingViewModel.Severity":
                    XamlUserType owner324 = (XamlUserType) GetXamlTypeByName("PribeZa.RemoteDiagnosisFindingViewModel");
                    member = new XamlMember(this, "Severity", "String");
                    member.Getter = get_324_RemoteDiagnosisFindingViewModel_Severity;
                    member.Setter = set_324_RemoteDiagnosisFindingViewModel_Severity;
                    break;
                case "PribeZa.RemoteDiagnosisFindingViewModel.Title":
                    XamlUserType owner325 = (XamlUserType) GetXamlTypeByName("PribeZa.RemoteDiagnosisFindingViewModel");
                    member = new XamlMember(this, "Title", "String");
                    member.Getter = get_325_RemoteDiagnosisFindingViewModel_Title;
                    member.Setter = set_325_RemoteDiagnosisFindingViewModel_Title;
                    break;
                case "PribeZa.RemoteDiagnosisFindingViewModel.Detail":
                    XamlUserType owner326 = (XamlUserType) GetXamlTypeByName("PribeZa.RemoteDiagnosisFindingViewModel");
                    member = new XamlMember(this, "Detail", "String");
                    member.Getter = get_326_RemoteDiagnosisFindingViewModel_Detail;
                    member.Setter = set_326_RemoteDiagnosisFindingViewModel_Detail;
                    break;
                case "PribeZa.RemoteDiagnosisFindingViewModel.SuggestedAction":
                    XamlUserType owner327 = (XamlUserType) GetXamlTypeByName("PribeZa.RemoteDiagnosisFindingViewModel");
                    member = new XamlMember(this, "SuggestedAction", "String");
                    member.Getter = get_327_RemoteDiagnosisFindingViewModel_SuggestedAction;
                    member.Setter = set_327_RemoteDiagnosisFindingViewModel_SuggestedAction;
                    break;
                case "PribeZa.RemoteDiagnosisFindingViewModel.Brush":
                    XamlUserType owner328 = (XamlUserType) GetXamlTypeByName("PribeZa.RemoteDiagnosisFindingViewModel");
                    member = new XamlMember(this, "Brush", "Microsoft.UI.Xaml.Media.Brush");
                    member.Getter = get_328_RemoteDiagnosisFindingViewModel_Brush;
                    member.SetIsReadOnly();
                    break;
                // NavigationView has thirty-seven entries, and each one calls
                // SetIsDependencyProperty. MenuItems, DisplayMode, FooterMenuItems, SettingsItem
                // and TemplateSettings are read-only; the rest are writable.
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayMode":
                    XamlUserType owner329 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "PaneDisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_329_NavigationView_PaneDisplayMode;
                    member.Setter = set_329_NavigationView_PaneDisplayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsSettingsVisible":
                    XamlUserType owner330 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "IsSettingsVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_330_NavigationView_IsSettingsVisible;
                    member.Setter = set_330_NavigationView_IsSettingsVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackButtonVisible":
                    XamlUserType owner331 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // Despite the Is prefix, IsBackButtonVisible is typed by the
                    // NavigationViewBackButtonVisible enum, not "Boolean".
                    member = new XamlMember(this, "IsBackButtonVisible", "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible");
                    member.SetIsDependencyProperty();
                    member.Getter = get_331_NavigationView_IsBackButtonVisible;
                    member.Setter = set_331_NavigationView_IsBackButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneToggleButtonVisible":
                    XamlUserType owner332 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_332_NavigationView_IsPaneToggleButtonVisible;
                    member.Setter = set_332_NavigationView_IsPaneToggleButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OpenPaneLength":
                    XamlUserType owner333 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "OpenPaneLength", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_333_NavigationView_OpenPaneLength;
                    member.Setter = set_333_NavigationView_OpenPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItems":
                    XamlUserType owner334 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // MenuItems is a read-only "IList`1<Object>". The list cannot be replaced
                    // through this member, while MenuItemsSource further down is a writable
                    // "Object".
                    member = new XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_334_NavigationView_MenuItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AlwaysShowHeader":
                    XamlUserType owner335 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "AlwaysShowHeader", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_335_NavigationView_AlwaysShowHeader;
                    member.Setter = set_335_NavigationView_AlwaysShowHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AutoSuggestBox":
                    XamlUserType owner336 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "AutoSuggestBox", "Microsoft.UI.Xaml.Controls.AutoSuggestBox");
                    member.SetIsDependencyProperty();
                    member.Getter = get_336_NavigationView_AutoSuggestBox;
                    member.Setter = set_336_NavigationView_AutoSuggestBox;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactModeThresholdWidth":
                    XamlUserType owner337 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "CompactModeThresholdWidth", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_337_NavigationView_CompactModeThresholdWidth;
                    member.Setter = set_337_NavigationView_CompactModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactPaneLength":
                    XamlUserType owner338 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "CompactPaneLength", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_338_NavigationView_CompactPaneLength;
                    member.Setter = set_338_NavigationView_CompactPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ContentOverlay":
                    XamlUserType owner339 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "ContentOverlay", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_339_NavigationView_ContentOverlay;
                    member.Setter = set_339_NavigationView_ContentOverlay;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.DisplayMode":
                    XamlUserType owner340 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // DisplayMode is flagged but read-only, so it is only read through this
                    // member.
                    member = new XamlMember(this, "DisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_340_NavigationView_DisplayMode;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ExpandedModeThresholdWidth":
                    XamlUserType owner341 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "ExpandedModeThresholdWidth", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_341_NavigationView_ExpandedModeThresholdWidth;
                    member.Setter = set_341_NavigationView_ExpandedModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItems":
                    XamlUserType owner342 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // FooterMenuItems and FooterMenuItemsSource follow the same split as MenuItems
                    // and MenuItemsSource.
                    member = new XamlMember(this, "FooterMenuItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_342_NavigationView_FooterMenuItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItemsSource":
                    XamlUserType owner343 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "FooterMenuItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_343_NavigationView_FooterMenuItemsSource;
                    member.Setter = set_343_NavigationView_FooterMenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.Header":
                    XamlUserType owner344 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_344_NavigationView_Header;
                    member.Setter = set_344_NavigationView_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.HeaderTemplate":
                    XamlUserType owner345 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_345_NavigationView_HeaderTemplate;
                    member.Setter = set_345_NavigationView_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackEnabled":
                    XamlUserType owner346 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "IsBackEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_346_NavigationView_IsBackEnabled;
                    member.Setter = set_346_NavigationView_IsBackEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpen":
                    XamlUserType owner347 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "IsPaneOpen", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_347_NavigationView_IsPaneOpen;
                    member.Setter = set_347_NavigationView_IsPaneOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneVisible":
                    XamlUserType owner348 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "IsPaneVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_348_NavigationView_IsPaneVisible;
                    member.Setter = set_348_NavigationView_IsPaneVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsTitleBarAutoPaddingEnabled":
                    XamlUserType owner349 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "IsTitleBarAutoPaddingEnabled", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_349_NavigationView_IsTitleBarAutoPaddingEnabled;
                    member.Setter = set_349_NavigationView_IsTitleBarAutoPaddingEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyle":
                    XamlUserType owner350 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "MenuItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_350_NavigationView_MenuItemContainerStyle;
                    member.Setter = set_350_NavigationView_MenuItemContainerStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyleSelector":
                    XamlUserType owner351 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // MenuItemContainerStyleSelector is a StyleSelector, while
                    // MenuItemTemplateSelector below is a DataTemplateSelector.
                    member = new XamlMember(this, "MenuItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_351_NavigationView_MenuItemContainerStyleSelector;
                    member.Setter = set_351_NavigationView_MenuItemContainerStyleSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplate":
                    XamlUserType owner352 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "MenuItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_352_NavigationView_MenuItemTemplate;
                    member.Setter = set_352_NavigationView_MenuItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplateSelector":
                    XamlUserType owner353 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "MenuItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_353_NavigationView_MenuItemTemplateSelector;
                    member.Setter = set_353_NavigationView_MenuItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemsSource":
                    XamlUserType owner354 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "MenuItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_354_NavigationView_MenuItemsSource;
                    member.Setter = set_354_NavigationView_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OverflowLabelMode":
                    XamlUserType owner355 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "OverflowLabelMode", "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_355_NavigationView_OverflowLabelMode;
                    member.Setter = set_355_NavigationView_OverflowLabelMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneCustomContent":
                    XamlUserType owner356 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "PaneCustomContent", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_356_NavigationView_PaneCustomContent;
                    member.Setter = set_356_NavigationView_PaneCustomContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneFooter":
                    XamlUserType owner357 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "PaneFooter", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_357_NavigationView_PaneFooter;
                    member.Setter = set_357_NavigationView_PaneFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneHeader":
                    XamlUserType owner358 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "PaneHeader", "Microsoft.UI.Xaml.UIElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_358_NavigationView_PaneHeader;
                    member.Setter = set_358_NavigationView_PaneHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneTitle":
                    XamlUserType owner359 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "PaneTitle", "String");
                    member.SetIsDependencyProperty();
                    member.Getter = get_359_NavigationView_PaneTitle;
                    member.Setter = set_359_NavigationView_PaneTitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneToggleButtonStyle":
                    XamlUserType owner360 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "PaneToggleButtonStyle", "Microsoft.UI.Xaml.Style");
                    member.SetIsDependencyProperty();
                    member.Getter = get_360_NavigationView_PaneToggleButtonStyle;
                    member.Setter = set_360_NavigationView_PaneToggleButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectedItem":
                    XamlUserType owner361 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "SelectedItem", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_361_NavigationView_SelectedItem;
                    member.Setter = set_361_NavigationView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectionFollowsFocus":
                    XamlUserType owner362 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "SelectionFollowsFocus", "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus");
                    member.SetIsDependencyProperty();
                    member.Getter = get_362_NavigationView_SelectionFollowsFocus;
                    member.Setter = set_362_NavigationView_SelectionFollowsFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SettingsItem":
                    XamlUserType owner363 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // SettingsItem is typed "Object" and is read-only.
                    member = new XamlMember(this, "SettingsItem", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_363_NavigationView_SettingsItem;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ShoulderNavigationEnabled":
                    XamlUserType owner364 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    member = new XamlMember(this, "ShoulderNavigationEnabled", "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled");
                    member.SetIsDependencyProperty();
                    member.Getter = get_364_NavigationView_ShoulderNavigationEnabled;
                    member.Setter = set_364_NavigationView_ShoulderNavigationEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.TemplateSettings":
                    XamlUserType owner365 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    // NavigationView's TemplateSettings is flagged and read-only, like the InfoBar
                    // and TeachingTip entries.
                    member = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_365_NavigationView_TemplateSettings;
                    member.SetIsReadOnly();
                    break;
                // NavigationViewItem has nine flagged entries. CompactPaneLength and MenuItems are
                // read-only; the other seven are writable.
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.InfoBadge":
                    XamlUserType owner366 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "InfoBadge", "Microsoft.UI.Xaml.Controls.InfoBadge");
                    member.SetIsDependencyProperty();
                    member.Getter = get_366_NavigationViewItem_InfoBadge;
                    member.Setter = set_366_NavigationViewItem_InfoBadge;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.CompactPaneLength":
                    XamlUserType owner367 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    // CompactPaneLength is read-only here, whereas
                    // NavigationView.CompactPaneLength above has a setter.
                    member = new XamlMember(this, "CompactPaneLength", "Double");
                    member.SetIsDependencyProperty();
                    member.Getter = get_367_NavigationViewItem_CompactPaneLength;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.HasUnrealizedChildren":
                    XamlUserType owner368 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    // HasUnrealizedChildren is flagged here, while
                    // TreeViewNode.HasUnrealizedChildren near the end is not.
                    member = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_368_NavigationViewItem_HasUnrealizedChildren;
                    member.Setter = set_368_NavigationViewItem_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.Icon":
                    XamlUserType owner369 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    member.SetIsDependencyProperty();
                    member.Getter = get_369_NavigationViewItem_Icon;
                    member.Setter = set_369_NavigationViewItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsChildSelected":
                    XamlUserType owner370 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "IsChildSelected", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_370_NavigationViewItem_IsChildSelected;
                    member.Setter = set_370_NavigationViewItem_IsChildSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsExpanded":
                    XamlUserType owner371 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "IsExpanded", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_371_NavigationViewItem_IsExpanded;
                    member.Setter = set_371_NavigationViewItem_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItems":
                    XamlUserType owner372 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_372_NavigationViewItem_MenuItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItemsSource":
                    XamlUserType owner373 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "MenuItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_373_NavigationViewItem_MenuItemsSource;
                    member.Setter = set_373_NavigationViewItem_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.SelectsOnInvoked":
                    XamlUserType owner374 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    member = new XamlMember(this, "SelectsOnInvoked", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_374_NavigationViewItem_SelectsOnInvoked;
                    member.Setter = set_374_NavigationViewItem_SelectsOnInvoked;
                    break;
                // This IsSelected entry is keyed by the base type name NavigationViewItemBase. A
                // lookup must use "Microsoft.UI.Xaml.Controls.NavigationViewItemBase.IsSelected";
                // the NavigationViewItem prefix matches no case.
                case "Microsoft.UI.Xaml.Controls.NavigationViewItemBase.IsSelected":
                    XamlUserType owner375 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase");
                    member = new XamlMember(this, "IsSelected", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_375_NavigationViewItemBase_IsSelected;
                    member.Setter = set_375_NavigationViewItemBase_IsSelected;
                    break;
                // BufferSizeToolTipConverter has one writable Boolean entry, RequestPrecision,
                // which is not flagged.
                case "PribeZa.BufferSizeToolTipConverter.RequestPrecision":
                    XamlUserType owner376 = (XamlUserType) GetXamlTypeByName("PribeZa.BufferSizeToolTipConverter");
                    member = new XamlMember(this, "RequestPrecision", "Boolean");
                    member.Getter = get_376_BufferSizeToolTipConverter_RequestPrecision;
                    member.Setter = set_376_BufferSizeToolTipConverter_RequestPrecision;
                    break;
                // LSSS_Setting.AvatarRows is a read-only observable collection of
                // AvatarLibraryRowVm, whose members follow.
                case "PribeZa.LSSS_Setting.AvatarRows":
                    XamlUserType owner377 = (XamlUserType) GetXamlTypeByName("PribeZa.LSSS_Setting");
                    member = new XamlMember(this, "AvatarRows", "System.Collections.ObjectModel.ObservableCollection`1<PribeZa.AvatarLibraryRowVm>");
                    member.Getter = get_377_LSSS_Setting_AvatarRows;
                    member.SetIsReadOnly();
                    break;
                // AvatarLibraryRowVm has seven entries, and none is flagged. Name and IsActive are
                // writable; Id, Thumbnail and the three Visibility entries are read-only.
                case "PribeZa.AvatarLibraryRowVm.Id":
                    XamlUserType owner378 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "Id", "String");
                    member.Getter = get_378_AvatarLibraryRowVm_Id;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.AvatarLibraryRowVm.Name":
                    XamlUserType owner379 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "Name", "String");
                    member.Getter = get_379_AvatarLibraryRowVm_Name;
                    member.Setter = set_379_AvatarLibraryRowVm_Name;
                    break;
                case "PribeZa.AvatarLibraryRowVm.IsActive":
                    XamlUserType owner380 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "IsActive", "Boolean");
                    member.Getter = get_380_AvatarLibraryRowVm_IsActive;
                    member.Setter = set_380_AvatarLibraryRowVm_IsActive;
                    break;
                case "PribeZa.AvatarLibraryRowVm.Thumbnail":
                    XamlUserType owner381 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "Thumbnail", "Microsoft.UI.Xaml.Media.ImageSource");
                    member.Getter = get_381_AvatarLibraryRowVm_Thumbnail;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.AvatarLibraryRowVm.ActiveVisibility":
                    XamlUserType owner382 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "ActiveVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_382_AvatarLibraryRowVm_ActiveVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.AvatarLibraryRowVm.VrmVisibility":
                    XamlUserType owner383 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "VrmVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_383_AvatarLibraryRowVm_VrmVisibility;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.AvatarLibraryRowVm.SwitchVisibility":
                    XamlUserType owner384 = (XamlUserType) GetXamlTypeByName("PribeZa.AvatarLibraryRowVm");
                    member = new XamlMember(this, "SwitchVisibility", "Microsoft.UI.Xaml.Visibility");
                    member.Getter = get_384_AvatarLibraryRowVm_SwitchVisibility;
                    member.SetIsReadOnly();
                    break;
                // TabView has nineteen flagged entries. Only TabItems is read-only; the rest,
                // including the add-tab command pair and the strip header and footer, are
                // writable.
                case "Microsoft.UI.Xaml.Controls.TabView.TabItems":
                    XamlUserType owner385 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabItems", "System.Collections.Generic.IList`1<Object>");
                    member.SetIsDependencyProperty();
                    member.Getter = get_385_TabView_TabItems;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.IsAddTabButtonVisible":
                    XamlUserType owner386 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "IsAddTabButtonVisible", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_386_TabView_IsAddTabButtonVisible;
                    member.Setter = set_386_TabView_IsAddTabButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CanReorderTabs":
                    XamlUserType owner387 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "CanReorderTabs", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_387_TabView_CanReorderTabs;
                    member.Setter = set_387_TabView_CanReorderTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CanDragTabs":
                    XamlUserType owner388 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "CanDragTabs", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_388_TabView_CanDragTabs;
                    member.Setter = set_388_TabView_CanDragTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.AddTabButtonCommand":
                    XamlUserType owner389 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "AddTabButtonCommand", "System.Windows.Input.ICommand");
                    member.SetIsDependencyProperty();
                    member.Getter = get_389_TabView_AddTabButtonCommand;
                    member.Setter = set_389_TabView_AddTabButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.AddTabButtonCommandParameter":
                    XamlUserType owner390 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "AddTabButtonCommandParameter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_390_TabView_AddTabButtonCommandParameter;
                    member.Setter = set_390_TabView_AddTabButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.AllowDropTabs":
                    XamlUserType owner391 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "AllowDropTabs", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_391_TabView_AllowDropTabs;
                    member.Setter = set_391_TabView_AllowDropTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CanTearOutTabs":
                    XamlUserType owner392 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "CanTearOutTabs", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_392_TabView_CanTearOutTabs;
                    member.Setter = set_392_TabView_CanTearOutTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CloseButtonOverlayMode":
                    XamlUserType owner393 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "CloseButtonOverlayMode", "Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_393_TabView_CloseButtonOverlayMode;
                    member.Setter = set_393_TabView_CloseButtonOverlayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.SelectedIndex":
                    XamlUserType owner394 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    // SelectedIndex is an "Int32" and SelectedItem is an "Object"; both have
                    // setters.
                    member = new XamlMember(this, "SelectedIndex", "Int32");
                    member.SetIsDependencyProperty();
                    member.Getter = get_394_TabView_SelectedIndex;
                    member.Setter = set_394_TabView_SelectedIndex;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.SelectedItem":
                    XamlUserType owner395 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "SelectedItem", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_395_TabView_SelectedItem;
                    member.Setter = set_395_TabView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItemTemplate":
                    XamlUserType owner396 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_396_TabView_TabItemTemplate;
                    member.Setter = set_396_TabView_TabItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItemTemplateSelector":
                    XamlUserType owner397 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    member.SetIsDependencyProperty();
                    member.Getter = get_397_TabView_TabItemTemplateSelector;
                    member.Setter = set_397_TabView_TabItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItemsSource":
                    XamlUserType owner398 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabItemsSource", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_398_TabView_TabItemsSource;
                    member.Setter = set_398_TabView_TabItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripFooter":
                    XamlUserType owner399 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabStripFooter", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_399_TabView_TabStripFooter;
                    member.Setter = set_399_TabView_TabStripFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripFooterTemplate":
                    XamlUserType owner400 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabStripFooterTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_400_TabView_TabStripFooterTemplate;
                    member.Setter = set_400_TabView_TabStripFooterTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripHeader":
                    XamlUserType owner401 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabStripHeader", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_401_TabView_TabStripHeader;
                    member.Setter = set_401_TabView_TabStripHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripHeaderTemplate":
                    XamlUserType owner402 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabStripHeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_402_TabView_TabStripHeaderTemplate;
                    member.Setter = set_402_TabView_TabStripHeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabWidthMode":
                    XamlUserType owner403 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    member = new XamlMember(this, "TabWidthMode", "Microsoft.UI.Xaml.Controls.TabViewWidthMode");
                    member.SetIsDependencyProperty();
                    member.Getter = get_403_TabView_TabWidthMode;
                    member.Setter = set_403_TabView_TabWidthMode;
                    break;
                // TabViewItem has five flagged entries: Header, IsClosable, HeaderTemplate and
                // IconSource are writable, and the last is read-only.
                case "Microsoft.UI.Xaml.Controls.TabViewItem.Header":
                    XamlUserType owner404 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    member = new XamlMember(this, "Header", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_404_TabViewItem_Header;
                    member.Setter = set_404_TabViewItem_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.IsClosable":
                    XamlUserType owner405 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    member = new XamlMember(this, "IsClosable", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_405_TabViewItem_IsClosable;
                    member.Setter = set_405_TabViewItem_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.HeaderTemplate":
                    XamlUserType owner406 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    member = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    member.SetIsDependencyProperty();
                    member.Getter = get_406_TabViewItem_HeaderTemplate;
                    member.Setter = set_406_TabViewItem_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.IconSource":
                    XamlUserType owner407 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    member = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    member.SetIsDependencyProperty();
                    member.Getter = get_407_TabViewItem_IconSource;
                    member.Setter = set_407_TabViewItem_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.TabViewTemplateSettings":
                    XamlUserType owner408 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    // Here the member's short name is TabViewTemplateSettings, not
                    // TemplateSettings, so the case label and the short name both carry that
                    // longer name.
                    member = new XamlMember(this, "TabViewTemplateSettings", "Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings");
                    member.SetIsDependencyProperty();
                    member.Getter = get_408_TabViewItem_TabViewTemplateSettings;
                    member.SetIsReadOnly();
                    break;
                // MainWindow has two read-only entries that are not flagged: TitleBarMenuBudget, a
                // Double, and CurrentPage, an "Object".
                case "PribeZa.MainWindow.TitleBarMenuBudget":
                    XamlUserType owner409 = (XamlUserType) GetXamlTypeByName("PribeZa.MainWindow");
                    member = new XamlMember(this, "TitleBarMenuBudget", "Double");
                    member.Getter = get_409_MainWindow_TitleBarMenuBudget;
                    member.SetIsReadOnly();
                    break;
                case "PribeZa.MainWindow.CurrentPage":
                    XamlUserType owner410 = (XamlUserType) GetXamlTypeByName("PribeZa.MainWindow");
                    member = new XamlMember(this, "CurrentPage", "Object");
                    member.Getter = get_410_MainWindow_CurrentPage;
                    member.SetIsReadOnly();
                    break;
                // CornerRadius has four writable Double entries, one per corner, and none is
                // flagged. A uniform radius of 4 means each corner reads 4.
                case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                    XamlUserType owner411 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new XamlMember(this, "TopLeft", "Double");
                    member.Getter = get_411_CornerRadius_TopLeft;
                    member.Setter = set_411_CornerRadius_TopLeft;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                    XamlUserType owner412 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new XamlMember(this, "TopRight", "Double");
                    member.Getter = get_412_CornerRadius_TopRight;
                    member.Setter = set_412_CornerRadius_TopRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                    XamlUserType owner413 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new XamlMember(this, "BottomRight", "Double");
                    member.Getter = get_413_CornerRadius_BottomRight;
                    member.Setter = set_413_CornerRadius_BottomRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                    XamlUserType owner414 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    member = new XamlMember(this, "BottomLeft", "Double");
                    member.Getter = get_414_CornerRadius_BottomLeft;
                    member.Setter = set_414_CornerRadius_BottomLeft;
                    break;
                // Thickness has four writable Double entries, and none is flagged. A margin of
                // 8,0,8,0 reads as Left 8, Top 0, Right 8 and Bottom 0.
                case "Microsoft.UI.Xaml.Thickness.Left":
                    XamlUserType owner415 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new XamlMember(this, "Left", "Double");
                    member.Getter = get_415_Thickness_Left;
                    member.Setter = set_415_Thickness_Left;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Top":
                    XamlUserType owner416 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new XamlMember(this, "Top", "Double");
                    member.Getter = get_416_Thickness_Top;
                    member.Setter = set_416_Thickness_Top;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Right":
                    XamlUserType owner417 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new XamlMember(this, "Right", "Double");
                    member.Getter = get_417_Thickness_Right;
                    member.Setter = set_417_Thickness_Right;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Bottom":
                    XamlUserType owner418 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    member = new XamlMember(this, "Bottom", "Double");
                    member.Getter = get_418_Thickness_Bottom;
                    member.Setter = set_418_Thickness_Bottom;
                    break;
                // TreeViewNode has seven entries. Content and IsExpanded are flagged and writable,
                // Depth and HasChildren are flagged and read-only, HasUnrealizedChildren is
                // writable and not flagged, and Children and Parent are read-only and not flagged.
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    XamlUserType owner419 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    member.Getter = get_419_TreeViewNode_Children;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    XamlUserType owner420 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new XamlMember(this, "Content", "Object");
                    member.SetIsDependencyProperty();
                    member.Getter = get_420_TreeViewNode_Content;
                    member.Setter = set_420_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    XamlUserType owner421 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new XamlMember(this, "Depth", "Int32");
                    member.SetIsDependencyProperty();
                    // Depth is a flagged "Int32" with no setter.
                    member.Getter = get_421_TreeViewNode_Depth;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    XamlUserType owner422 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new XamlMember(this, "HasChildren", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_422_TreeViewNode_HasChildren;
                    member.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    XamlUserType owner423 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    // This HasUnrealizedChildren entry is not flagged, unlike the
                    // NavigationViewItem member with the same name.
                    member.Getter = get_423_TreeViewNode_HasUnrealizedChildren;
                    member.Setter = set_423_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    XamlUserType owner424 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member = new XamlMember(this, "IsExpanded", "Boolean");
                    member.SetIsDependencyProperty();
                    member.Getter = get_424_TreeViewNode_IsExpanded;
                    member.Setter = set_424_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    XamlUserType owner425 = (XamlUserType) GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    // Parent is typed as TreeViewNode itself and is read-only, so it is only read
                    // through this member.
                    member = new XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    member.Getter = get_425_TreeViewNode_Parent;
                    member.SetIsReadOnly();
                    break;
            }
            // Returns the member built by the matching case, or null when no case matched.
            return member;
        }
    }
}
