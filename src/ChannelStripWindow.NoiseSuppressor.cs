/*
 * Builds the noise suppressor and voice changer pages of the channel strip window and wires their
 * controls to the shared session settings returned by Ns() and Vc(). Every user handler writes the
 * new value into those settings objects and then calls a Commit method, which requests a save,
 * pushes the settings to the native audio path and refreshes dependent UI. The isApplying flag is
 * the shared guard: refresh code sets it while it assigns control state programmatically, and
 * handlers ignore events while it is set. The noise suppressor status line is rebuilt from a
 * status struct read from the native core whenever a commit or relearn happens.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
	/// <summary>
	/// Creates the nsSwitch, nsStrengthButtons, nsRelearnButton, nsStatusText and nsSpectrumView
	/// fields; the refresh methods null-check these fields, so they do nothing until this page has
	/// been built.
	/// </summary>
	private Microsoft.UI.Xaml.Controls.StackPanel BuildNoiseSuppressorPage()
	{
		nsSwitch = new ToggleSwitch
		{
			OnContent = "有効",
			OffContent = "オフ",
			IsOn = Ns().enabled
		};
		// The isApplying check matters because RefreshNoiseSuppressorControls assigns IsOn itself,
		// and without the check that assignment would write back to the settings and commit again.
		nsSwitch.Toggled += delegate
		{
			if (!isApplying)
			{
				Ns().enabled = nsSwitch.IsOn;
				CommitNoiseSuppressor();
			}
		};
		ToolTipService.SetToolTip(nsSwitch, "ファン・エアコン・機材のサーッという音のような、ずっと鳴っている雑音を下げます。モニター / 相手に届く音 / 配信・録音 のすべてに同じ音が乗ります。EQ の有効/無効とは独立しています。");
		Grid strengthGrid = new Grid
		{
			ColumnSpacing = 6.0
		};
		// One button per label; StrengthReductionDb is indexed with the same i, so it needs at
		// least as many entries as NoiseSuppressorStrengthLabels.
		nsStrengthButtons = new ToggleButton[NoiseSuppressorStrengthLabels.Length];
		for (int i = 0; i < nsStrengthButtons.Length; i++)
		{
			strengthGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			// The for-loop variable is shared by all iterations, so each click closure needs its
			// own copy to record the right strength index.
			int index = i;
			// The "0" format rounds to a whole number, so a reduction of 11.4 is shown as "(11dB)"
			// in both the label and the tooltip.
			float reductionDb = AppSetting.SessionSetting.NoiseSuppressorSetting.StrengthReductionDb[i];
			ToggleButton button = new ToggleButton
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Height = 36.0,
				Content = $"{NoiseSuppressorStrengthLabels[i]} ({reductionDb:0}dB)"
			};
			button.Click += delegate
			{
				if (isApplying)
				{
					return;
				}
				// Clicking the button that is already selected would uncheck it, so it is
				// re-checked and nothing is committed; this keeps exactly one button checked, like
				// a radio group.
				if (Ns().strength == index)
				{
					button.IsChecked = true;
					return;
				}
				Ns().strength = index;
				// The refresh runs before the commit so the previously selected button is
				// unchecked under the isApplying guard.
				RefreshNoiseSuppressorControls();
				CommitNoiseSuppressor();
			};
			ToolTipService.SetToolTip(button, $"雑音を最大 {reductionDb:0}dB 下げます");
			Grid.SetColumn(button, i);
			strengthGrid.Children.Add(button);
			nsStrengthButtons[i] = button;
		}
		nsRelearnButton = new Button
		{
			Content = "雑音を学習し直す"
		};
		nsRelearnButton.Click += delegate
		{
			// When there is no manager or native core, the relearn request is dropped without any
			// message, and the status refresh then shows the no-core text.
			AsioManager.InstanceOrNull?.NativeCore?.RelearnNoiseSuppressor();
			RefreshNoiseSuppressorStatus();
		};
		ToolTipService.SetToolTip(nsRelearnButton, "いま鳴っている雑音を 0.1 秒聞き直します。声を出していないときに押してください。押さなくても、雑音が増えたときは 10 秒ほど、減ったときは 1 秒ほどで追いつきます。");
		nsStatusText = UiStyles.WithRole(new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Opacity = 0.72
		}, TextRole.Caption);
		// Sets the initial check state; nsStatusText already exists at this point, so the status
		// line is filled in as well.
		RefreshNoiseSuppressorControls();
		nsSpectrumView = new NoiseSpectrumView();
		return CreatePage(new UIElement[]
		{
			nsSwitch,
			strengthGrid,
			nsSpectrumView.Root,
			nsStatusText,
			nsRelearnButton,
			CreateNote("ファン・エアコン・PC や機材のサーッという音のように、ずっと鳴っている雑音を下げます。キーボードの打鍵や物音のような突発的な音は声と見分けられないので、そのまま通ります。"),
			CreateDetails(new UIElement[]
			{
				CreateNote("強くするほど声の無い間が静かになります (弱 約 6dB / 中 約 11dB / 強 約 17dB)。声の削れはどれもほぼ同じですが、強では残った雑音が揺れて聞こえることがあります。オンにした直後の 0.1 秒で雑音を覚えるので、声を出していないときにオンにしてください。"),
				CreateNote("EQ やボイスチェンジャーよりも前、マイクを取り込んだ直後に掛かります。モニター / 相手に届く音 / 配信・録音 / DAW のステム のすべてに同じ音が乗ります。遅延は増えません。マルチトラック録音の生音 (local_dry) には掛かりません。")
			})
		});
	}

	/// <summary>
	/// Persists and applies the settings first, then refreshes everything that reflects them,
	/// ending with the self strip on the room page if that page is currently shown.
	/// </summary>
	private void CommitNoiseSuppressor()
	{
		AppSetting.RequestSave();
		AsioManager.TryPushNativeSettings();
		RefreshNoiseSuppressorStatus();
		RefreshNavBadges();
		RefreshLatencyFooter();
		(App.MainWindow?.CurrentPage as LSSS_Room)?.RefreshSelfStripUi();
	}

	private void RefreshNoiseSuppressorControls()
	{
		if (nsSwitch == null)
		{
			return;
		}
		// The previous flag value is restored in the finally block rather than cleared, so a
		// caller that already holds isApplying keeps its guard after this returns, even if an
		// exception is thrown.
		bool flag = isApplying;
		isApplying = true;
		try
		{
			AppSetting.SessionSetting.NoiseSuppressorSetting ns = Ns();
			nsSwitch.IsOn = ns.enabled;
			if (nsStrengthButtons != null)
			{
				for (int i = 0; i < nsStrengthButtons.Length; i++)
				{
					// The clamp affects only the display: a stored strength of 5 with three
					// buttons checks the last button, and -1 checks the first, but the stored
					// value is left unchanged.
					nsStrengthButtons[i].IsChecked = i == Math.Clamp(ns.strength, 0, nsStrengthButtons.Length - 1);
				}
			}
		}
		finally
		{
			isApplying = flag;
		}
		RefreshNoiseSuppressorStatus();
	}

	/// <summary>
	/// Checks run from the coarsest to the finest state: no native core, no status support, not
	/// processing, learning, and finally live figures. Each earlier case writes its own message and
	/// returns.
	/// </summary>
	private void RefreshNoiseSuppressorStatus()
	{
		if (nsStatusText == null)
		{
			return;
		}
		AppSetting.SessionSetting.NoiseSuppressorSetting ns = Ns();
		PribeZa.NativeBridge.NativeAudioCoreBridge nativeCore = AsioManager.InstanceOrNull?.NativeCore;
		if (nsRelearnButton != null)
		{
			// Relearning is offered only while the suppressor is enabled and a native core is
			// running.
			nsRelearnButton.IsEnabled = ns.enabled && nativeCore != null;
		}
		if (nativeCore == null)
		{
			nsStatusText.Text = ns.enabled ? "音声デバイスを開始すると効きます (ネイティブの音声経路が動いているときだけ使えます)。" : "オフ";
			return;
		}
		PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioNoiseSuppressorStatus status;
		// A false result is treated as a core that lacks noise suppression support.
		if (!nativeCore.TryGetNoiseSuppressorStatus(out status))
		{
			nsStatusText.Text = "このネイティブコア (CalletroAudioCore.dll) はノイズキャンセラーに対応していません。";
			return;
		}
		if (status.Processing == 0)
		{
			nsStatusText.Text = ns.enabled ? "開始を待っています" : "オフ (音はそのまま通ります)";
			return;
		}
		if (status.Learning != 0)
		{
			nsStatusText.Text = "雑音を聞いています…";
			return;
		}
		// Nanoseconds become milliseconds: a LastBudgetNs of 2,500,000 shows as 2.50ms. The
		// processing/budget part is left out entirely when the budget is zero or less.
		double budgetMs = status.LastBudgetNs / 1e6;
		string budgetText = budgetMs > 0.0 ? $"   処理 {status.LastProcessNs / 1e6:0.00}ms / 予算 {budgetMs:0.00}ms" : "";
		// If the setting is off but the core still reports processing, a note that it is returning
		// to off is shown instead of the voice-activity marker.
		string voiceText = !ns.enabled ? "  (オフへ戻しています)" : (status.VoiceActive != 0 ? "  声あり" : "");
		nsStatusText.Text = $"推定した雑音 {status.NoiseFloorDb:0} dBFS   いま下げている量 {status.AppliedReductionDb:0.0} dB{voiceText}{budgetText}";
	}

	/// <summary>
	/// Snapshots the current voice changer settings together with the app version and core hash; it
	/// is passed to the scope view as its SettingsProvider. drySuppression is always reported as
	/// true, and appVersion is null when the assembly has no version.
	/// </summary>
	private static IReadOnlyDictionary<string, object> VoiceChangerClipSettings()
	{
		AppSetting.SessionSetting.VoiceChangerSetting vc = Vc();
		return new Dictionary<string, object>
		{
			["appVersion"] = typeof(ChannelStripWindow).Assembly.GetName().Version?.ToString(),
			["vcCoreSha256"] = VcCoreHash.Value,
			["enabled"] = vc.enabled,
			["pitchSemitones"] = vc.pitchSemitones,
			["formantSemitones"] = vc.formantSemitones,
			["pitchSmoothing"] = vc.pitchSmoothing,
			["voiceSensitivity"] = vc.voiceSensitivity,
			["responseMode"] = vc.responseMode,
			["voiceRange"] = vc.voiceRange,
			["analysisBlockSize"] = vc.analysisBlockSize,
			["aperiodicGate"] = vc.aperiodicGate,
			["epochVeto"] = vc.epochVeto,
			["drySuppression"] = true,
			["selectedBank"] = vc.selectedBank
		};
	}

	/// <summary>
	/// Reads through AppSetting.Instance on every call, so handlers always see whichever settings
	/// instance is current at that moment.
	/// </summary>
	private static AppSetting.SessionSetting.VoiceChangerSetting Vc()
	{
		return AppSetting.Instance.sessionSetting.micVoiceChanger;
	}

	private Microsoft.UI.Xaml.Controls.StackPanel BuildVoiceChangerPage()
	{
		AppSetting.SessionSetting.VoiceChangerSetting vc = Vc();
		vcSwitch = new ToggleSwitch
		{
			OnContent = "有効",
			OffContent = "オフ",
			IsOn = vc.enabled
		};
		// Guarded in the same way as the noise suppressor switch, so programmatic refreshes do not
		// commit.
		vcSwitch.Toggled += delegate
		{
			if (!isApplying)
			{
				Vc().enabled = vcSwitch.IsOn;
				CommitVoiceChanger();
			}
		};
		ToolTipService.SetToolTip(vcSwitch, "自分の声のピッチと声質を変えます。モニター / 相手に届く音 / 配信・録音 のすべてに同じ音が乗ります。EQ の有効/無効とは独立していて、EQ を切ってもここは切れません。");
		Grid grid = new Grid
		{
			ColumnSpacing = 6.0
		};
		// The bank count is fixed at three for both the columns and the buttons; each button
		// starts with an empty TextBlock whose text is not set here.
		for (int i = 0; i < 3; i++)
		{
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
		}
		vcBankButtons = new ToggleButton[3];
		for (int j = 0; j < vcBankButtons.Length; j++)
		{
			int index = j;
			ToggleButton button = new ToggleButton
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				Height = 40.0,
				Padding = new Thickness(2.0, 0.0, 2.0, 0.0),
				Content = new TextBlock
				{
					TextTrimming = TextTrimming.CharacterEllipsis,
					TextAlignment = TextAlignment.Center,
					TextWrapping = TextWrapping.NoWrap,
					VerticalAlignment = VerticalAlignment.Center
				}
			};
			vcBankButtons[j] = button;
			button.Click += delegate
			{
				// Acts only when a different bank is chosen. The order is store the index, notify
				// the setting, refresh the controls under the guard, then commit.
				if (!isApplying && Vc().selectedBank != index)
				{
					Vc().selectedBank = index;
					Vc().NotifyBankSelected();
					RefreshVoiceChangerControls();
					CommitVoiceChanger();
				}
			};
			Grid.SetColumn(button, j);
			grid.Children.Add(button);
		}
		vcBankNameBox = new TextBox
		{
			PlaceholderText = "このバンクの名前",
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center
		};
		vcBankNameBox.TextChanged += OnVcBankNameChanged;
		vcBankNameBox.LostFocus += OnVcBankNameLostFocus;
		ToolTipService.SetToolTip(vcBankNameBox, "選んでいるバンクの表示名です。空にすると連番へ戻ります。");
		vcPresetBox = new ComboBox
		{
			PlaceholderText = "プリセット",
			MinWidth = 170.0
		};
		// The picker receives callbacks to apply a built-in preset by index, to read the current
		// values as a float map, and to apply a user preset from such a map.
		vcPresetPicker = new PribeZa.EffectPresets.EffectPresetPicker(vcPresetBox, PribeZa.EffectPresets.EffectPresetKind.VoiceChanger, this, new Action<int>(ApplyVoiceChangerPreset), new Func<IReadOnlyDictionary<string, float>>(VoiceChangerPresetValues), new Action<IReadOnlyDictionary<string, float>>(ApplyVoiceChangerUserPreset));
		ToolTipService.SetToolTip(vcPresetBox, "選んでいるバンクに、あらかじめ用意した音程と声質の組み合わせを読み込みます。読み込んだあとにつまみで微調整できます。");
		FlowRowPanel pitchRow = CreateKnobRow();
		// Both pitch and formant knobs span -12 to +12 semitones in 0.1 steps, reset to 0, and
		// commit on every change.
		AddRow(pitchRow, "音程", -12.0, 12.0, 0.1, GetPitchSemitones, SetPitchSemitones, FormatPitchSemitones, false, CommitVoiceChanger, 0.0, null);
		AddRow(pitchRow, "声質", -12.0, 12.0, 0.1, GetFormantSemitones, SetFormantSemitones, FormatFormantSemitones, false, CommitVoiceChanger, 0.0, null);
		vcRangeBox = new ComboBox
		{
			MinWidth = 200.0
		};
		// Only the labels are added, so a selected index in the box is the position in
		// VoiceRangeChoices.
		foreach ((string, int) choice in VoiceRangeChoices)
		{
			vcRangeBox.Items.Add(choice.Item1);
		}
		vcRangeBox.SelectionChanged += OnVcRangeChanged;
		ToolTipService.SetToolTip(vcRangeBox, "音程の探索範囲の下限です。自分の声の一番低い音より低いものを選んでください。高すぎると低い声が加工されずに素通ししようとします。遅延はこの設定だけで決まり、低いほど大きくなります。");
		vcLatencyText = new TextBlock
		{
			FontSize = 12.0,
			Opacity = 0.85,
			TextWrapping = TextWrapping.Wrap
		};
		vcDiagnosticsText = new TextBlock
		{
			FontSize = 11.0,
			Opacity = 0.7,
			TextWrapping = TextWrapping.Wrap,
			FontFamily = AppFonts.XamlFontFamily(FontRole.Monospace, false)
		};
		vcWarningText = new TextBlock
		{
			FontSize = 12.0,
			Foreground = ThemeBrushes.Danger,
			TextWrapping = TextWrapping.Wrap,
			Visibility = Visibility.Collapsed
		};
		StackPanel tuningPanel = new StackPanel
		{
			Spacing = 2.0
		};
		FlowRowPanel tuningRow = CreateKnobRow();
		tuningPanel.Children.Add(tuningRow);
		// A freshly constructed setting supplies the reset values for the tuning knobs, so the
		// knob defaults follow the setting class's own initial values.
		AppSetting.SessionSetting.VoiceChangerSetting defaults = new AppSetting.SessionSetting.VoiceChangerSetting();
		AddRow(tuningRow, "音程の安定度", 0.0, 1.0, 0.01, GetPitchSmoothing, SetPitchSmoothing, FormatPitchSmoothing, false, CommitVoiceChanger, (double)defaults.pitchSmoothing, null);
		// AddRow returns the row element, which is what receives the tooltip here.
		ToolTipService.SetToolTip(AddRow(tuningRow, "声の検出感度", 0.0, 1.0, 0.01, GetVoiceSensitivity, SetVoiceSensitivity, FormatVoiceSensitivity, false, CommitVoiceChanger, (double)defaults.voiceSensitivity, null), "何を声とみなすかの厳しさです。既定の 100% から下げると、息やノイズが加工されにくくなる代わりに、声そのものが途切れやすくなります。50% で頻繁に途切れ、0% ではほとんど聞こえなくなるので、下げるとしても 90% より上をおすすめします。");
		ToolTipService.SetToolTip(AddRow(tuningRow, "声の出だしの抑え", 0.0, 1.0, 0.05, GetEpochVeto, SetEpochVeto, FormatEpochVeto, false, CommitVoiceChanger, (double)defaults.epochVeto, null), "声の出だしで、まだ声の高さがつかめていない一瞬を、前の声の高さで鳴らさずに子音として出す強さです。上げると出だしのガビリ (一瞬混じる別の高さの音) が減りますが、声が途切れやすくなります。下げると声はつながりますが、出だしのガビリが増えます。0% で以前 (0.2.1871 まで) と同じ音です。処理モードが「従来」のときだけ効きます。");
		vcResponseBox = new ComboBox
		{
			MinWidth = 150.0
		};
		// The item order is the index that OnVcResponseChanged receives, so inserting or
		// reordering items shifts the meaning of every index.
		vcResponseBox.Items.Add("速い");
		vcResponseBox.Items.Add("標準");
		vcResponseBox.Items.Add("ゆっくり");
		vcResponseBox.SelectionChanged += OnVcResponseChanged;
		vcDetectBox = new ComboBox
		{
			MinWidth = 150.0
		};
		foreach ((string, int) choice in PitchDetectChoices)
		{
			vcDetectBox.Items.Add(choice.Item1);
		}
		vcDetectBox.SelectionChanged += OnVcDetectChanged;
		ToolTipService.SetToolTip(vcDetectBox, "音程を調べる間隔です。細かいほど声の変化に速く追従しますが CPU を使います。遅延は変わりません。");
		vcModeBox = new ComboBox
		{
			MinWidth = 150.0
		};
		vcModeBox.Items.Add("従来");
		vcModeBox.Items.Add("息・子音を補う");
		vcModeBox.SelectionChanged += delegate
		{
			if (!isApplying)
			{
				// Item 1 is the aperiodic gate mode, as RefreshVoiceChangerControls reads it back.
				Vc().aperiodicGate = vcModeBox.SelectedIndex == 1;
				CommitVoiceChanger();
			}
		};
		ToolTipService.SetToolTip(vcModeBox, "息・破裂音・ささやきの描き方です。「息・子音を補う」は、音程を推定できない部分を無音にせず補って出します。ガビリと途切れが減りますが、息や「さ」行の音色がやや変わります。切り替えは音をつないだまま行われます。");
		tuningPanel.Children.Add(LabeledRow("つまみの追従", vcResponseBox));
		tuningPanel.Children.Add(LabeledRow("検出の細かさ", vcDetectBox));
		tuningPanel.Children.Add(LabeledRow("処理モード", vcModeBox));
		Expander tuningExpander = new Expander
		{
			Header = "検出と追従の調整",
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Content = tuningPanel
		};
		// Runs only after every combo box and text block it may touch has been created.
		RefreshVoiceChangerControls();
		vcScopeView = new VoiceChangerScopeView
		{
			SettingsProvider = VoiceChangerClipSettings
		};
		// Three auto-sized columns hold the label, the preset box and the name label; the last,
		// star-sized column lets the bank name box fill the remaining width.
		Grid presetRow = new Grid
		{
			ColumnSpacing = 10.0
		};
		presetRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		presetRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		presetRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		presetRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		TextBlock presetLabel = UiStyles.WithRole(new TextBlock
		{
			Text = "読み込む",
			Opacity = 0.85,
			VerticalAlignment = VerticalAlignment.Center
		}, TextRole.Caption);
		TextBlock nameLabel = UiStyles.WithRole(new TextBlock
		{
			Text = "名前",
			Opacity = 0.85,
			Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
			VerticalAlignment = VerticalAlignment.Center
		}, TextRole.Caption);
		vcPresetBox.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(presetLabel, 0);
		Grid.SetColumn(vcPresetBox, 1);
		Grid.SetColumn(nameLabel, 2);
		Grid.SetColumn(vcBankNameBox, 3);
		presetRow.Children.Add(presetLabel);
		presetRow.Children.Add(vcPresetBox);
		presetRow.Children.Add(nameLabel);
		presetRow.Children.Add(vcBankNameBox);
		// Page order puts the switch and scope first, followed by the bank selection, presets and
		// knobs, then the range, latency, warning and diagnostics lines, and the tuning expander
		// last.
		return CreatePage(new UIElement[]
		{
			vcSwitch,
			vcScopeView.Root,
			grid,
			presetRow,
			pitchRow,
			LabeledRow("声の高さ範囲", vcRangeBox),
			vcLatencyText,
			vcWarningText,
			vcDiagnosticsText,
			tuningExpander,
			CreateNote("EQ やコンプよりも前、マイクを取り込んだ直後に掛かります。モニター / 相手に届く音 / 配信・録音 / DAW のステム のすべてに同じ音が乗るので、「自分には元の声が聞こえているのに相手には加工音が届く」ことはありません。そのぶん自分の声が遅れて聞こえます (BGM や相手の声はこの遅れに合わせて自動で揃えます)。合唱のように厳密にタイミングを合わせる用途には向きません。")
		});
	}
}
