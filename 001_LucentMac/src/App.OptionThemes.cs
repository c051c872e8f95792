/*
 * Builds Avalonia control themes in code: one for a ToggleButton used as a panel toggle, two for
 * TextBlocks used as option labels and hints, and one for a Border used as a segment bar. Each
 * builder takes an IServiceProvider and returns the finished ControlTheme typed as object.
 * Brushes, fonts and corner radii are looked up by resource key through DynamicResourceExtension,
 * so they follow changes to those resources. The toggle theme does not draw its own tree: its
 * template calls BuildPanelToggleChrome for each templated control, and its hover style reaches
 * into that tree by the name "Chrome".
 */
namespace Lucent.Mac;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
public sealed partial class App : Avalonia.Application
{
    private partial class ResourceBuilders
    {
        /// <summary>
        /// The prov argument is not used by the setters here; it is captured by the template lambda
        /// and handed to BuildPanelToggleChrome each time a ToggleButton is templated.
        /// </summary>
        public static object BuildPanelToggle(global::System.IServiceProvider prov)
        {
            var theme = new global::Avalonia.Styling.ControlTheme {
                TargetType = typeof(global::Avalonia.Controls.Primitives.ToggleButton)
            };
            {
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "MutedTextBrush"
                    )
                });
                // The Chrome border shows this Background through its TemplateBinding, so this is
                // what appears when the toggle is not hovered, checked or not.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "UiFont"
                    )
                });
                // Together with the Height of 28 and the zero top and bottom Padding below, the
                // content is sized by this font and centred by the presenter's VerticalAlignment
                // in the chrome.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                    Value = 12d
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Layout.Layoutable.HeightProperty,
                    Value = 28d
                });
                // Left 9 and right 11, with no vertical padding. This reaches the Chrome border
                // through its Padding TemplateBinding.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                    Value = new global::Avalonia.Thickness(9, 0, 11, 0)
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Input.InputElement.CursorProperty,
                    Value = new global::Avalonia.Input.Cursor(
                        global::Avalonia.Input.StandardCursorType.Hand
                    )
                });
                // With Focusable false, the toggle can be clicked but never takes keyboard focus.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Input.InputElement.FocusableProperty,
                    Value = false
                });
                // A fresh Border and ContentPresenter pair is built for every ToggleButton this
                // template is applied to, so no visual tree is shared between controls.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
                    Value = new global::Avalonia.Controls.Templates.FuncControlTemplate<global::Avalonia.Controls.Primitives.ToggleButton>((_, scope) =>
                    {
                        // BuildPanelToggleChrome always sets a child, so the Child dereference below holds.
                        var chrome = (global::Avalonia.Controls.Border)BuildPanelToggleChrome(prov);
                        // Each call registers only that one element, so the border and its child
                        // are registered separately. The "Chrome" name must be in the scope for
                        // the template selector in the hover style to match.
                        chrome.RegisterInNameScope(scope);
                        chrome.Child!.RegisterInNameScope(scope);
                        return chrome;
                    })
                });
                theme.Add(new global::Avalonia.Styling.Style {
                    // Nesting(null) stands for the themed ToggleButton itself, so this style is
                    // active while the pointer is over the toggle.
                    Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover"),
                    Setters = {
                        new Avalonia.Styling.Setter {
                            Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                            Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                                "TextBrush"
                            )
                        }
                    },
                    Children = {
                        new global::Avalonia.Styling.Style {
                            // Reaches through the toggle's template to the Border named "Chrome"
                            // and sets that Border's own Background to HoverBrush while hovered.
                            // The toggle's Background property is left unchanged. Renaming the
                            // border in BuildPanelToggleChrome would stop this from matching.
                            Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.Border)), "Chrome"),
                            Setters = {
                                new Avalonia.Styling.Setter {
                                    Property = global::Avalonia.Controls.Border.BackgroundProperty,
                                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                                        "HoverBrush"
                                    )
                                }
                            }
                        }
                    }
                });
                theme.Add(new global::Avalonia.Styling.Style {
                    // Checked changes only the text colour to AccentBrush. It has no background
                    // setter, so a checked toggle shows the same background as an unchecked one
                    // unless it is hovered.
                    Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":checked"),
                    Setters = {
                        new Avalonia.Styling.Setter {
                            Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                            Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                                "AccentBrush"
                            )
                        }
                    }
                });
                theme.Add(new global::Avalonia.Styling.Style {
                    // Pressed and disabled act on Opacity of the whole control rather than on
                    // colours, so they dim the content and the chrome together.
                    Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pressed"),
                    Setters = {
                        new Avalonia.Styling.Setter {
                            Property = global::Avalonia.Visual.OpacityProperty,
                            Value = 0.7
                        }
                    }
                });
                theme.Add(new global::Avalonia.Styling.Style {
                    Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":disabled"),
                    Setters = {
                        new Avalonia.Styling.Setter {
                            Property = global::Avalonia.Visual.OpacityProperty,
                            Value = 0.4
                        }
                    }
                });
            }
            // Callers receive the theme as object and must cast it to ControlTheme to use it as
            // one.
            return theme;
        }

        /// <summary>
        /// Builds the template tree: a Border named "Chrome" that holds one ContentPresenter.
        /// BuildPanelToggle relies on both names.
        /// </summary>
        public static object BuildPanelToggleChrome(global::System.IServiceProvider prov)
        {
            var chrome = new Avalonia.Controls.Border();
            ((global::System.ComponentModel.ISupportInitialize)chrome).BeginInit();
            // The hover style in BuildPanelToggle selects this border by this exact name.
            chrome.Name = "Chrome";
            // The corner radius is read from the "ControlCorner" resource as seen from this
            // border, at Template priority. It is taken from the resource tree around the
            // templated control and not from a theme setter.
            chrome.Bind(
                global::Avalonia.Controls.Border.CornerRadiusProperty,
                chrome.GetResourceObservable("ControlCorner"),
                global::Avalonia.Data.BindingPriority.Template
            );
            // Padding on the border follows the ToggleButton's Padding, which the theme sets to 9,
            // 0, 11, 0.
            Avalonia.AvaloniaObjectExtensions.Bind(
                chrome,
                global::Avalonia.Controls.Decorator.PaddingProperty,
                new Avalonia.Data.TemplateBinding(
                    global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty
                ).ProvideValue()
            );
            // Without this binding, the ToggleButton's Background setter would have no visible
            // effect, because the border is what paints the background.
            Avalonia.AvaloniaObjectExtensions.Bind(
                chrome,
                global::Avalonia.Controls.Border.BackgroundProperty,
                new Avalonia.Data.TemplateBinding(
                    global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty
                ).ProvideValue()
            );
            // The presenter's BeginInit and EndInit lie inside the border's pair, so the child
            // finishes initialising before the border does.
            var presenter = new Avalonia.Controls.Presenters.ContentPresenter();
            ((global::System.ComponentModel.ISupportInitialize)presenter).BeginInit();
            chrome.Child = presenter;
            // ContentControl picks up its content presenter by this name. Changing it would leave
            // the toggle's Content unhosted.
            presenter.Name = "PART_ContentPresenter";
            // Whatever is set as the ToggleButton's Content is shown here.
            Avalonia.AvaloniaObjectExtensions.Bind(
                presenter,
                global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty,
                new Avalonia.Data.TemplateBinding(
                    global::Avalonia.Controls.ContentControl.ContentProperty
                ).ProvideValue()
            );
            // The vertical alignment is set at Template priority, so a style or local value on the
            // presenter can still override it.
            presenter.SetValue(
                global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty,
                global::Avalonia.Layout.VerticalAlignment.Center,
                global::Avalonia.Data.BindingPriority.Template
            );
            ((global::System.ComponentModel.ISupportInitialize)presenter).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)chrome).EndInit();
            return chrome;
        }

        /// <summary>
        /// The option label theme uses 13 point SemiBold text in TextBrush. Its margin of 14 above
        /// and 6 below puts more space before a label than after it.
        /// </summary>
        public static object BuildOptionLabel(global::System.IServiceProvider prov)
        {
            var theme = new global::Avalonia.Styling.ControlTheme {
                TargetType = typeof(global::Avalonia.Controls.TextBlock)
            };
            {
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "UiFont"
                    )
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.FontSizeProperty,
                    Value = 13d
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.FontWeightProperty,
                    Value = global::Avalonia.Media.FontWeight.SemiBold
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "TextBrush"
                    )
                });
                // The left inset of 2 matches the hint's left margin, so a label and its hint line
                // up.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Layout.Layoutable.MarginProperty,
                    Value = new global::Avalonia.Thickness(2, 14, 0, 6)
                });
            }
            return theme;
        }

        /// <summary>
        /// The option hint theme uses smaller muted text that wraps. The fixed LineHeight keeps
        /// line spacing at 17 regardless of the font's own metrics.
        /// </summary>
        public static object BuildOptionHint(global::System.IServiceProvider prov)
        {
            var theme = new global::Avalonia.Styling.ControlTheme {
                TargetType = typeof(global::Avalonia.Controls.TextBlock)
            };
            {
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "UiFont"
                    )
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.FontSizeProperty,
                    Value = 12.5
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "MutedTextBrush"
                    )
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.LineHeightProperty,
                    Value = 17d
                });
                // Wrapping only happens when the TextBlock is given a bounded width by its
                // container.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.TextBlock.TextWrappingProperty,
                    Value = global::Avalonia.Media.TextWrapping.Wrap
                });
                // The top margin of 6 and zero bottom margin place the hint directly under the
                // preceding element, leaving spacing to whatever follows.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Layout.Layoutable.MarginProperty,
                    Value = new global::Avalonia.Thickness(2, 6, 0, 0)
                });
            }
            return theme;
        }

        /// <summary>
        /// The segment bar theme makes a Border with a hairline outline whose corner radius comes
        /// from the "BarCorner" resource.
        /// </summary>
        public static object BuildSegmentBar(global::System.IServiceProvider prov)
        {
            var theme = new global::Avalonia.Styling.ControlTheme {
                TargetType = typeof(global::Avalonia.Controls.Border)
            };
            {
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Border.BackgroundProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "SurfaceBrush"
                    )
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "HairlineBrush"
                    )
                });
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Border.BorderThicknessProperty,
                    Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                });
                // Unlike the chrome border, this corner radius comes from a theme setter, so a
                // local CornerRadius on a bar overrides it.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Border.CornerRadiusProperty,
                    Value = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "BarCorner"
                    )
                });
                // The 2-unit inset keeps any child from touching the 1-unit hairline border.
                theme.Add(new Avalonia.Styling.Setter {
                    Property = global::Avalonia.Controls.Decorator.PaddingProperty,
                    Value = new global::Avalonia.Thickness(2, 2, 2, 2)
                });
            }
            return theme;
        }
    }

}
