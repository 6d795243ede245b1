/*
 * Two row views for lists in this window build their WinUI controls in code and keep them in step
 * with a bound item through INotifyPropertyChanged. SetItem first calls Release to drop any
 * earlier item, then subscribes to the new one, writes the fixed text once and applies styling and
 * state. LineItemRow also follows its item's LyricsLook so style changes redraw the row, while
 * KaraokeSuggestionRow syncs its check box with the item in both directions. A row must be
 * released before it is dropped, or the item keeps a handler pointing at it.
 */
#pragma warning disable CS0105
#pragma warning restore CS0105
using System.ComponentModel;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace PribeZa
{
    /// <summary>
    /// LSSS Lyrics ウィンドウ
    /// </summary>
    public sealed partial class LSSS_Lyrics : Window
    {
        // The window's constructor stands once, in LSSS_Lyrics.CtorAndView.cs (the fuller copy); these rows
        // are the lists' item views, hooked up in LSSS_Lyrics.g.cs.

        /// <summary>
        /// 歌詞 1 行分の表示 (背景、アウトライン、本文、カウントダウン)
        /// </summary>
        private sealed class LineItemRow
        {
            private readonly LyricsOutlineLayer _outline = new LyricsOutlineLayer();
            private readonly TextBlock _text = new TextBlock();
            private readonly TextBlock _countdown = new TextBlock();
            /// <summary>
            /// The item and look this row is currently subscribed to; null means nothing is hooked
            /// up.
            /// </summary>
            private LineItem _item;
            private LyricsLook _look;

            public LineItemRow()
            {
                var panel = new Grid();
                // The star column holds the lyric text and the auto column on the right holds the
                // countdown.
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The outline is added before the text in the same cell, so the text is drawn on
                // top of it.
                panel.Children.Add(_outline);
                panel.Children.Add(_text);
                Grid.SetColumn(_countdown, 1);
                panel.Children.Add(_countdown);
                Root = new Border { Child = panel };
            }

            public Border Root { get; }

            public void SetItem(LineItem item)
            {
                // Release runs even when the same item is set again, so a reused row never holds
                // two handlers on one item.
                Release();
                if (item == null)
                {
                    // On null the row stays unbound, but the controls keep their last text and
                    // styling, because Release does not clear them.
                    return;
                }

                _item = item;
                ((INotifyPropertyChanged)item).PropertyChanged += OnItemChanged;

                // 本文は一度だけ設定する
                _outline.Text = item.Text;
                // The text is read only here, and OnItemChanged has no case for it, so a later
                // change to the item's text shows only after SetItem is called again.
                _text.Text = item.Text;

                SetLook(item.Look);
                _countdown.Text = item.Countdown;
                ApplyState();
            }

            public void Release()
            {
                if (_item != null)
                {
                    ((INotifyPropertyChanged)_item).PropertyChanged -= OnItemChanged;
                    _item = null;
                }
                SetLook(null);
            }

            private void SetLook(LyricsLook look)
            {
                // For the same reference the look is applied again without resubscribing, so a
                // repeated "Look" notification never adds a second handler.
                if (ReferenceEquals(look, _look))
                {
                    ApplyLook();
                    return;
                }
                if (_look != null)
                {
                    ((INotifyPropertyChanged)_look).PropertyChanged -= OnLookChanged;
                }
                _look = look;
                if (_look != null)
                {
                    ((INotifyPropertyChanged)_look).PropertyChanged += OnLookChanged;
                }
                ApplyLook();
            }

            /// <summary>
            /// With no look nothing is written, so the controls keep the values of the previous
            /// look.
            /// </summary>
            private void ApplyLook()
            {
                if (_look == null)
                {
                    return;
                }

                Root.Padding = _look.RowPadding;
                _outline.OutlineBrush = _look.OutlineBrush;
                _outline.OutlineThickness = _look.OutlineThickness;
                _outline.TextFontSize = _look.FontSize;
                _outline.TextFontFamily = _look.FontFamily;
                _text.FontSize = _look.FontSize;
                _text.FontFamily = _look.FontFamily;
                _countdown.FontSize = _look.CountdownFontSize;
            }

            /// <summary>
            /// Whether the row is active decides its background, theme and countdown brush. Outline
            /// visibility and text brush also depend on selection and the look, so they are skipped
            /// when the item has no look. This reads _item.Look directly rather than _look.
            /// </summary>
            private void ApplyState()
            {
                if (_item == null)
                {
                    return;
                }

                bool active = _item.IsActive;
                bool selected = _item.IsSelected;
                Root.Background = LineItem.ActiveToBrush(active);
                Root.RequestedTheme = LineItem.ActiveToTheme(active);
                _countdown.Foreground = LineItem.CountdownToBrush(active);

                LyricsLook look = _item.Look;
                if (look != null)
                {
                    _outline.Visibility = LineItem.OutlineToVisibility(active, selected, look.OutlineVisibility);
                    _text.Foreground = LineItem.TextToBrush(active, selected, look.TextBrush);
                }
            }

            private void OnItemChanged(object sender, PropertyChangedEventArgs e)
            {
                if (_item == null)
                {
                    return;
                }

                string name = e.PropertyName;
                // A null or empty property name means all properties changed. Any other name, such
                // as "IsActive", matches no branch and only reaches ApplyState, which runs on
                // every notification.
                bool all = string.IsNullOrEmpty(name);
                if (all || name == "Look")
                {
                    SetLook(_item.Look);
                }
                if (all || name == "Countdown")
                {
                    _countdown.Text = _item.Countdown;
                }
                ApplyState();
            }

            /// <summary>
            /// A look change can alter TextBrush or OutlineVisibility, which ApplyState uses, so
            /// both methods run again.
            /// </summary>
            private void OnLookChanged(object sender, PropertyChangedEventArgs e)
            {
                ApplyLook();
                ApplyState();
            }
        }

        /// <summary>
        /// 修正候補 1 件分の表示 (チェック、変更内容、差分、本文、ボタン)
        /// </summary>
        private sealed class KaraokeSuggestionRow
        {
            private readonly CheckBox _check = new CheckBox();
            private readonly TextBlock _change = new TextBlock();
            private readonly TextBlock _diff = new TextBlock();
            private readonly TextBlock _body = new TextBlock();
            private KaraokeSuggestionItem _item;

            public KaraokeSuggestionRow()
            {
                // Six columns are used: check, change, diff, body (the star column that takes the
                // spare width), tag button and item button.
                Root = new Grid();
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Root.Children.Add(_check);
                Grid.SetColumn(_change, 1);
                Root.Children.Add(_change);
                Grid.SetColumn(_diff, 2);
                Root.Children.Add(_diff);
                Grid.SetColumn(_body, 3);
                Root.Children.Add(_body);
                // The buttons are public so the owner can attach Click handlers. Their Tag carries
                // the item, so a handler can find which suggestion was pressed.
                Grid.SetColumn(TagButton, 4);
                Root.Children.Add(TagButton);
                Grid.SetColumn(ItemButton, 5);
                Root.Children.Add(ItemButton);

                _check.Checked += OnCheckChanged;
                _check.Unchecked += OnCheckChanged;
            }

            public Grid Root { get; }

            public Button TagButton { get; } = new Button();

            public Button ItemButton { get; } = new Button();

            public void SetItem(KaraokeSuggestionItem item)
            {
                Release();
                // The tags are set before the null check, so binding null clears them.
                TagButton.Tag = item;
                ItemButton.Tag = item;
                if (item == null)
                {
                    return;
                }

                _item = item;
                ((INotifyPropertyChanged)item).PropertyChanged += OnItemChanged;

                // _item is already set here, so the Checked or Unchecked event this may raise goes
                // through OnCheckChanged and writes the same value back to the item.
                _check.IsChecked = item.IsChecked;

                // 以下は一度だけ設定する
                AutomationProperties.SetName(_check, item.Body);
                // The body is shown in the text block, in its tooltip and as the check box's
                // accessible name.
                _body.Text = item.Body;
                ToolTipService.SetToolTip(_body, item.Body);
                _change.Text = item.ChangeText;
                _diff.Text = item.DiffText;
                TagButton.IsEnabled = item.HasTag;
            }

            /// <summary>
            /// Only the subscription is dropped. The tags and check state stay, and OnCheckChanged
            /// stops writing because _item is null.
            /// </summary>
            public void Release()
            {
                if (_item != null)
                {
                    ((INotifyPropertyChanged)_item).PropertyChanged -= OnItemChanged;
                    _item = null;
                }
            }

            private void OnItemChanged(object sender, PropertyChangedEventArgs e)
            {
                if (_item == null)
                {
                    return;
                }

                string name = e.PropertyName;
                // Only IsChecked is followed. Every other property is fixed when SetItem runs.
                if (string.IsNullOrEmpty(name) || name == "IsChecked")
                {
                    _check.IsChecked = _item.IsChecked;
                }
            }

            private void OnCheckChanged(object sender, RoutedEventArgs e)
            {
                if (_item != null)
                {
                    // IsChecked is a nullable bool, so comparing with true turns both null and
                    // false into false.
                    _item.IsChecked = _check.IsChecked == true;
                }
            }
        }
    }
}
