/*
 * Builds three control themes for the equalizer window: two TextBlock caption themes that differ
 * in font size, brush and alignment, and a TextBox theme that adds sizing, padding and hover/focus
 * border colours on top of a shared text input theme. Each Build method creates its own context
 * from the service provider it is given. While an object's values are being resolved, the method
 * pushes that object onto the context's parent stack, then pops it before adding the object to its
 * container, so every push is matched by a pop. The font and all brushes are dynamic resources,
 * which keep following later resource changes; the TextBox base theme is looked up once as a
 * static resource. RowMetrics is a one-field struct declared beside the builders.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Core.Dsp;

namespace Lucent.Mac {
	public partial class EqualizerWindow : global::Avalonia.Controls.Window
	{
		private partial class XamlClosure_9
		{
			/// <summary>
			/// Returns a TextBlock theme: UiFont family, size 10, MutedTextBrush foreground,
			/// centred horizontally, with a 6-unit gap above and no other margin.
			/// </summary>
			public static global::System.Object Build_8(global::System.IServiceProvider P_0)
			{
				// Each call gets a fresh context, so the parent stack and ProvideTargetProperty
				// are never shared between builds.
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> context = CreateContext(P_0);
				global::Avalonia.Styling.ControlTheme __avn_style1 = new global::Avalonia.Styling.ControlTheme();
				global::Avalonia.Styling.ControlTheme target;
				target = __avn_style1;
				// The theme stays on the parent stack until the final PopParent before the return,
				// so it is visible as the enclosing object to every resource lookup made while its
				// setters are filled.
				context.PushParent(target);
				target.TargetType = typeof(global::Avalonia.Controls.TextBlock);
				// Both locals refer to the same theme object as target, so every Add below goes
				// into that single theme.
				global::Avalonia.Styling.ControlTheme __avn_style2 = target;
				global::Avalonia.Styling.ControlTheme __avn_style3 = target;
				global::Avalonia.Styling.Setter __avn_style4 = new global::Avalonia.Styling.Setter()
				;
				global::Avalonia.Styling.Setter target_2;
				target_2 = __avn_style4;
				// The setter is pushed above the theme while its value is resolved, so the
				// resource extension sees the setter as its immediate parent.
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty;
				global::Avalonia.Styling.Setter __avn_setter1 = target_2;
				// A dynamic resource yields a binding rather than a resolved font, so the setter
				// keeps tracking UiFont if the resource dictionary or theme changes later.
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("UiFont"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider = context;
				// ProvideTargetProperty is set only for the ProvideValue call and cleared right
				// after, so no later extension call sees a property value left over from this one.
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value = resourceProvider.ProvideValue((global::System.IServiceProvider)valueProvider);
				context.ProvideTargetProperty = null;
				__avn_setter1.Value = (global::System.Object)value;
				// The setter is popped before it is added to the theme, leaving only the theme on
				// the stack for the next setter.
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style3).Add((global::Avalonia.Styling.SetterBase)__avn_style4);
				((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Controls.TextBlock.FontSizeProperty, Value = 10.0}
				);
				global::Avalonia.Styling.ControlTheme __avn_style5 = __avn_style2;
				global::Avalonia.Styling.Setter __avn_style6 = new global::Avalonia.Styling.Setter()
				;
				// target_2 is reused for the second setter; the first setter has already been
				// popped and added, so nothing still refers to it through this variable.
				target_2 = __avn_style6;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
				global::Avalonia.Styling.Setter __avn_setter2 = target_2;
				// Same lookup sequence as the font setter, here resolving MutedTextBrush for the
				// text colour.
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider_2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("MutedTextBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider_2 = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_2 = resourceProvider_2.ProvideValue((global::System.IServiceProvider)valueProvider_2);
				context.ProvideTargetProperty = null;
				__avn_setter2.Value = (global::System.Object)value_2;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style5).Add((global::Avalonia.Styling.SetterBase)__avn_style6);
				((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = global::Avalonia.Layout.HorizontalAlignment.Center}
				);((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Layout.Layoutable.MarginProperty, Value = new global::Avalonia.Thickness(0.0, 6.0, 0.0, 0.0)}
				);
				// Matches the PushParent of the theme, leaving the context's parent stack as it
				// was when the method started.
				context.PopParent();
				return __avn_style1;
			}

			/// <summary>
			/// Returns a smaller TextBlock theme: UiFont family, size 9, FaintTextBrush foreground,
			/// aligned right, with no margin setter.
			/// </summary>
			public static global::System.Object Build_9(global::System.IServiceProvider P_0)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> context = CreateContext(P_0);
				global::Avalonia.Styling.ControlTheme __avn_style1 = new global::Avalonia.Styling.ControlTheme();
				global::Avalonia.Styling.ControlTheme target;
				target = __avn_style1;
				context.PushParent(target);
				target.TargetType = typeof(global::Avalonia.Controls.TextBlock);
				global::Avalonia.Styling.ControlTheme __avn_style2 = target;
				global::Avalonia.Styling.ControlTheme __avn_style3 = target;
				global::Avalonia.Styling.Setter __avn_style4 = new global::Avalonia.Styling.Setter()
				;
				global::Avalonia.Styling.Setter target_2;
				target_2 = __avn_style4;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty;
				global::Avalonia.Styling.Setter __avn_setter1 = target_2;
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("UiFont"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value = resourceProvider.ProvideValue((global::System.IServiceProvider)valueProvider);
				context.ProvideTargetProperty = null;
				__avn_setter1.Value = (global::System.Object)value;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style3).Add((global::Avalonia.Styling.SetterBase)__avn_style4);
				((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Controls.TextBlock.FontSizeProperty, Value = 9.0}
				);
				global::Avalonia.Styling.ControlTheme __avn_style5 = __avn_style2;
				global::Avalonia.Styling.Setter __avn_style6 = new global::Avalonia.Styling.Setter()
				;
				target_2 = __avn_style6;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
				global::Avalonia.Styling.Setter __avn_setter2 = target_2;
				// FaintTextBrush takes the place of the MutedTextBrush used in Build_8; the lookup
				// steps are the same.
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider_2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("FaintTextBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider_2 = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_2 = resourceProvider_2.ProvideValue((global::System.IServiceProvider)valueProvider_2);
				context.ProvideTargetProperty = null;
				__avn_setter2.Value = (global::System.Object)value_2;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style5).Add((global::Avalonia.Styling.SetterBase)__avn_style6);
				((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = global::Avalonia.Layout.HorizontalAlignment.Right}
				);context.PopParent();
				return __avn_style1;
			}

			/// <summary>
			/// Returns a TextBox theme based on the TextInput theme. It sets font size, a fixed
			/// height of 28, a 40-character limit, background and side padding, then adds nested
			/// styles that recolour the template's border on pointer hover and on focus.
			/// </summary>
			public static global::System.Object Build_10(global::System.IServiceProvider P_0)
			{
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> context = CreateContext(P_0);
				global::Avalonia.Styling.ControlTheme __avn_style1 = new global::Avalonia.Styling.ControlTheme();
				global::Avalonia.Styling.ControlTheme target;
				target = __avn_style1;
				context.PushParent(target);
				target.TargetType = typeof(global::Avalonia.Controls.TextBox);
				global::Avalonia.Styling.ControlTheme __avn_style2 = target;
				global::Avalonia.Styling.ControlTheme __avn_style3 = target;
				// A static resource is resolved once, here, when the theme is built; later changes
				// to TextInput are not picked up by this theme.
				global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __avn_resourceProvider = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)("TextInput"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> __avn_valueProvider = context;
				// This target property marker differs from the one used for the dynamic resource
				// setters, because the value being provided here is for BasedOn and not for a
				// setter's Value.
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpz();
				global::System.Object value = __avn_resourceProvider.ProvideValue((global::System.IServiceProvider)__avn_valueProvider);
				context.ProvideTargetProperty = null;
				// The cast requires the TextInput resource to be a ControlTheme; any other
				// resource type throws here. Setters added to this theme are applied over those
				// inherited from TextInput. FontSize takes the NarrowestFittedColumn value as it
				// stands.
				__avn_style3.BasedOn = (global::Avalonia.Styling.ControlTheme)value;((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, Value = NarrowestFittedColumn}
				);((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Layout.Layoutable.HeightProperty, Value = 28.0}
				);((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Controls.TextBox.MaxLengthProperty, Value = 40}
				);
				global::Avalonia.Styling.ControlTheme __avn_style4 = __avn_style2;
				global::Avalonia.Styling.Setter __avn_style5 = new global::Avalonia.Styling.Setter()
				;
				global::Avalonia.Styling.Setter target_2;
				target_2 = __avn_style5;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
				global::Avalonia.Styling.Setter __avn_setter1 = target_2;
				// The same BackgroundBrush key is used again in both nested styles below, so the
				// border keeps this background colour on hover and focus.
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("BackgroundBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_1 = resourceProvider.ProvideValue((global::System.IServiceProvider)valueProvider);
				context.ProvideTargetProperty = null;
				__avn_setter1.Value = (global::System.Object)value_1;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style4).Add((global::Avalonia.Styling.SetterBase)__avn_style5);
				((global::Avalonia.Styling.StyleBase)__avn_style2).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, Value = new global::Avalonia.Thickness(8.0, 0.0, 8.0, 0.0)}
				);
				global::Avalonia.Styling.ControlTheme __avn_style6 = __avn_style2;
				global::Avalonia.Styling.Style __avn_style7 = new global::Avalonia.Styling.Style()
				;
				global::Avalonia.Styling.Style target_3;
				target_3 = __avn_style7;
				context.PushParent(target_3);
				// The selector reads as ^:pointerover /template/ Border#PART_BorderElement. It
				// matches the Border named PART_BorderElement inside the control's template, only
				// while the TextBox carrying this theme has the pointer over it.
				target_3.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":pointerover")), typeof(global::Avalonia.Controls.Border)), "PART_BorderElement");
				global::Avalonia.Styling.Style __avn_style8 = target_3;
				// As with the theme aliases, both locals are the same Style; setters added through
				// either end up in this one pointer-over style.
				global::Avalonia.Styling.Style __avn_style9 = target_3;
				global::Avalonia.Styling.Setter __avn_style10 = new global::Avalonia.Styling.Setter()
				;
				target_2 = __avn_style10;
				context.PushParent(target_2);
				// Border.BackgroundProperty targets the template's Border rather than the TextBox
				// itself, which is why the nested style reaches into the template.
				target_2.Property = global::Avalonia.Controls.Border.BackgroundProperty;
				global::Avalonia.Styling.Setter __avn_setter2 = target_2;
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider_2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("BackgroundBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider_2 = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_2 = resourceProvider_2.ProvideValue((global::System.IServiceProvider)valueProvider_2);
				context.ProvideTargetProperty = null;
				__avn_setter2.Value = (global::System.Object)value_2;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style9).Add((global::Avalonia.Styling.SetterBase)__avn_style10);
				global::Avalonia.Styling.Setter __avn_style11 = new global::Avalonia.Styling.Setter()
				;
				target_2 = __avn_style11;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
				global::Avalonia.Styling.Setter __avn_setter3 = target_2;
				// On hover the border colour becomes HairlineBrush while the background stays
				// BackgroundBrush.
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("HairlineBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider_3 = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_3 = resourceProvider_3.ProvideValue((global::System.IServiceProvider)valueProvider_3);
				context.ProvideTargetProperty = null;
				__avn_setter3.Value = (global::System.Object)value_3;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style8).Add((global::Avalonia.Styling.SetterBase)__avn_style11);
				// Pops the pointer-over style before it is nested in the theme, leaving the theme
				// as the only entry on the stack again.
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style4).Add((global::Avalonia.Styling.IStyle)__avn_style7);
				global::Avalonia.Styling.Style __avn_style12 = new global::Avalonia.Styling.Style()
				;
				target_3 = __avn_style12;
				context.PushParent(target_3);
				// Same selector shape with :focus, so this style applies to the template's Border
				// while the TextBox has focus.
				target_3.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":focus")), typeof(global::Avalonia.Controls.Border)), "PART_BorderElement");
				global::Avalonia.Styling.Style __avn_style13 = target_3;
				global::Avalonia.Styling.Style __avn_style14 = target_3;
				global::Avalonia.Styling.Setter __avn_style15 = new global::Avalonia.Styling.Setter()
				;
				target_2 = __avn_style15;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.Border.BackgroundProperty;
				global::Avalonia.Styling.Setter __avn_setter4 = target_2;
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider_4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("BackgroundBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider_4 = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_4 = resourceProvider_4.ProvideValue((global::System.IServiceProvider)valueProvider_4);
				context.ProvideTargetProperty = null;
				__avn_setter4.Value = (global::System.Object)value_4;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style14).Add((global::Avalonia.Styling.SetterBase)__avn_style15);
				global::Avalonia.Styling.Setter __avn_style16 = new global::Avalonia.Styling.Setter()
				;
				target_2 = __avn_style16;
				context.PushParent(target_2);
				target_2.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
				global::Avalonia.Styling.Setter __avn_setter5 = target_2;
				// On focus the border switches to AccentBrush; hover uses HairlineBrush, so the
				// two states can be told apart by border colour.
				global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension resourceProvider_5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)("AccentBrush"));
				global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Lucent.Mac.EqualizerWindow> valueProvider_5 = context;
				context.ProvideTargetProperty = (global::System.Object)global::CompiledAvaloniaXaml.XamlIlHelpers.hpw();
				global::Avalonia.Data.IBinding value_5 = resourceProvider_5.ProvideValue((global::System.IServiceProvider)valueProvider_5);
				context.ProvideTargetProperty = null;
				__avn_setter5.Value = (global::System.Object)value_5;
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style13).Add((global::Avalonia.Styling.SetterBase)__avn_style16);
				// Pops the focus style; the next pop, just before the return, then removes the
				// theme and balances the push made at the start.
				context.PopParent();
				((global::Avalonia.Styling.StyleBase)__avn_style4).Add((global::Avalonia.Styling.IStyle)__avn_style12);
				context.PopParent();
				return __avn_style1;
			}
		}[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct RowMetrics
		{
			/// <summary>
			/// The struct's only field, a public mutable double.
			/// </summary>
			public double height;
		}
	}
}
