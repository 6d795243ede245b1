#pragma warning disable 1591

// The getters and setters of the members 214 to 425 named in CreateXamlMember, and the collection adders
// named in CreateXamlType, in the form of the generated XamlTypeInfo pieces around them.
namespace PribeZa.PribeZa_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private void set_214_RoomMemberViewModel_BroadcastVolume(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.BroadcastVolume = (global::System.Double)Value;
        }
        private object get_215_RoomMemberViewModel_Pan(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.Pan;
        }
        private void set_215_RoomMemberViewModel_Pan(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.Pan = (global::System.Double)Value;
        }
        private object get_216_RoomMemberViewModel_ReverbSend(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.ReverbSend;
        }
        private void set_216_RoomMemberViewModel_ReverbSend(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.ReverbSend = (global::System.Double)Value;
        }
        private object get_217_RoomMemberViewModel_EqBadgeForeground(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.EqBadgeForeground;
        }
        private object get_218_RoomMemberViewModel_IsBgmBroadcastEditable(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsBgmBroadcastEditable;
        }
        private object get_219_RoomMemberViewModel_BgmBroadcastLaneToolTip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmBroadcastLaneToolTip;
        }
        private object get_220_RoomMemberViewModel_BgmVolumeSectionVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmVolumeSectionVisibility;
        }
        private object get_221_RoomMemberViewModel_BgmVolumeLinked(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmVolumeLinked;
        }
        private object get_222_RoomMemberViewModel_IsBgmVolumeEditable(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsBgmVolumeEditable;
        }
        private object get_223_RoomMemberViewModel_BgmVolume(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmVolume;
        }
        private void set_223_RoomMemberViewModel_BgmVolume(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.BgmVolume = (global::System.Double)Value;
        }
        private object get_224_RoomMemberViewModel_BgmBroadcastVolume(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmBroadcastVolume;
        }
        private void set_224_RoomMemberViewModel_BgmBroadcastVolume(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.BgmBroadcastVolume = (global::System.Double)Value;
        }
        private object get_225_RoomMemberViewModel_BgmLevel(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmLevel;
        }
        private object get_226_RoomMemberViewModel_BgmMeterLevelTop(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmMeterLevelTop;
        }
        private object get_227_RoomMemberViewModel_BgmMeterLevelR(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmMeterLevelR;
        }
        private object get_228_RoomMemberViewModel_IsBgmStereoLevel(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsBgmStereoLevel;
        }
        private object get_229_RoomMemberViewModel_BgmBroadcastLevel(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmBroadcastLevel;
        }
        private object get_230_RoomMemberViewModel_ReverbEnabled(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.ReverbEnabled;
        }
        private void set_230_RoomMemberViewModel_ReverbEnabled(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.ReverbEnabled = (global::System.Boolean)Value;
        }
        private object get_231_RoomMemberViewModel_LatencyLineText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LatencyLineText;
        }
        private void set_231_RoomMemberViewModel_LatencyLineText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.LatencyLineText = (global::System.String)Value;
        }
        private object get_232_RoomMemberViewModel_FlowTx(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.FlowTx;
        }
        private object get_233_RoomMemberViewModel_FlowRx(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.FlowRx;
        }
        private object get_234_RoomMemberViewModel_FlowOutage(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.FlowOutage;
        }
        private object get_235_RoomMemberViewModel_TxBufferMsText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TxBufferMsText;
        }
        private void set_235_RoomMemberViewModel_TxBufferMsText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.TxBufferMsText = (global::System.String)Value;
        }
        private object get_236_RoomMemberViewModel_TxNetworkMsText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TxNetworkMsText;
        }
        private void set_236_RoomMemberViewModel_TxNetworkMsText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.TxNetworkMsText = (global::System.String)Value;
        }
        private object get_237_RoomMemberViewModel_RxBufferMsText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RxBufferMsText;
        }
        private void set_237_RoomMemberViewModel_RxBufferMsText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.RxBufferMsText = (global::System.String)Value;
        }
        private object get_238_RoomMemberViewModel_CommsStateText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.CommsStateText;
        }
        private void set_238_RoomMemberViewModel_CommsStateText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.CommsStateText = (global::System.String)Value;
        }
        private object get_239_RoomMemberViewModel_CommsStateToolTip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.CommsStateToolTip;
        }
        private object get_240_RoomMemberViewModel_CommsStateForeground(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.CommsStateForeground;
        }
        private object get_241_RoomMemberViewModel_CommsTxIconVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.CommsTxIconVisibility;
        }
        private object get_242_RoomMemberViewModel_CommsRxIconVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.CommsRxIconVisibility;
        }
        private object get_243_RoomMemberViewModel_NetTipHeadText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipHeadText;
        }
        private object get_244_RoomMemberViewModel_NetTipHeadNote(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipHeadNote;
        }
        private object get_245_RoomMemberViewModel_NetTipHeadNoteVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipHeadNoteVisibility;
        }
        private object get_246_RoomMemberViewModel_NetTipTxText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipTxText;
        }
        private object get_247_RoomMemberViewModel_NetTipRxText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipRxText;
        }
        private object get_248_RoomMemberViewModel_NetTipTxVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipTxVisibility;
        }
        private object get_249_RoomMemberViewModel_NetTipRxVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipRxVisibility;
        }
        private object get_250_RoomMemberViewModel_NetTipTxLatencyText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipTxLatencyText;
        }
        private object get_251_RoomMemberViewModel_NetTipRxLatencyText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipRxLatencyText;
        }
        private object get_252_RoomMemberViewModel_NetTipRttText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipRttText;
        }
        private object get_253_RoomMemberViewModel_NetTipAudioRttText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipAudioRttText;
        }
        private object get_254_RoomMemberViewModel_NetTipRequestVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetTipRequestVisibility;
        }
        private object get_255_RoomMemberViewModel_TxValueBackground(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TxValueBackground;
        }
        private object get_256_RoomMemberViewModel_TxValueForeground(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TxValueForeground;
        }
        private object get_257_RoomMemberViewModel_RxValueBackground(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RxValueBackground;
        }
        private object get_258_RoomMemberViewModel_RxValueForeground(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RxValueForeground;
        }
        private object get_259_RoomMemberViewModel_RevertRemoteRequestText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RevertRemoteRequestText;
        }
        private void set_259_RoomMemberViewModel_RevertRemoteRequestText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.RevertRemoteRequestText = (global::System.String)Value;
        }
        private object get_260_RoomMemberViewModel_RevertRemoteRequestVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RevertRemoteRequestVisibility;
        }
        private object get_261_RoomMemberViewModel_RxNetworkMsText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RxNetworkMsText;
        }
        private void set_261_RoomMemberViewModel_RxNetworkMsText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.RxNetworkMsText = (global::System.String)Value;
        }
        private object get_262_RoomMemberViewModel_PanVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.PanVisibility;
        }
        private object get_263_RoomMemberViewModel_PanColumnWidth(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.PanColumnWidth;
        }
        private object get_264_RoomMemberViewModel_ReverbColumnWidth(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.ReverbColumnWidth;
        }
        private object get_265_RoomMemberViewModel_MicOffsetText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.MicOffsetText;
        }
        private void set_265_RoomMemberViewModel_MicOffsetText(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.MicOffsetText = (global::System.String)Value;
        }
        private object get_266_RoomMemberViewModel_RttBottomText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RttBottomText;
        }
        private object get_267_RoomMemberViewModel_IsSynced(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsSynced;
        }
        private void set_267_RoomMemberViewModel_IsSynced(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.IsSynced = (global::System.Boolean)Value;
        }
        private object get_268_RoomMemberViewModel_SyncCorrectionText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SyncCorrectionText;
        }
        private object get_269_RoomMemberViewModel_SyncCorrectionVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SyncCorrectionVisibility;
        }
        private object get_270_RoomMemberViewModel_SyncCorrectionToolTip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SyncCorrectionToolTip;
        }
        private object get_271_RoomMemberViewModel_LpcBypassActive(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LpcBypassActive;
        }
        private void set_271_RoomMemberViewModel_LpcBypassActive(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.LpcBypassActive = (global::System.Boolean)Value;
        }
        private object get_272_RoomMemberViewModel_LpcBypassVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LpcBypassVisibility;
        }
        private object get_273_RoomMemberViewModel_IsRoomOwner(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsRoomOwner;
        }
        private void set_273_RoomMemberViewModel_IsRoomOwner(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.IsRoomOwner = (global::System.Boolean)Value;
        }
        private object get_274_RoomMemberViewModel_OwnerBadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.OwnerBadgeVisibility;
        }
        private object get_275_RoomMemberViewModel_Ipv6RouteActive(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.Ipv6RouteActive;
        }
        private void set_275_RoomMemberViewModel_Ipv6RouteActive(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.Ipv6RouteActive = (global::System.Boolean)Value;
        }
        private object get_276_RoomMemberViewModel_Ipv6BadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.Ipv6BadgeVisibility;
        }
        private object get_277_RoomMemberViewModel_RelayBadgeTooltip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RelayBadgeTooltip;
        }
        private object get_278_RoomMemberViewModel_RelayBadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.RelayBadgeVisibility;
        }
        private object get_279_RoomMemberViewModel_LanBadgeText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LanBadgeText;
        }
        private object get_280_RoomMemberViewModel_LanBadgeTooltip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LanBadgeTooltip;
        }
        private object get_281_RoomMemberViewModel_LanBadgeNormalVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LanBadgeNormalVisibility;
        }
        private object get_282_RoomMemberViewModel_LanBadgeWarnVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LanBadgeWarnVisibility;
        }
        private object get_283_RoomMemberViewModel_InterfaceBadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.InterfaceBadgeVisibility;
        }
        private object get_284_RoomMemberViewModel_InterfaceBadgeText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.InterfaceBadgeText;
        }
        private object get_285_RoomMemberViewModel_InterfaceBadgeTooltip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.InterfaceBadgeTooltip;
        }
        private object get_286_RoomMemberViewModel_MicBadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.MicBadgeVisibility;
        }
        private object get_287_RoomMemberViewModel_MicBadgeText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.MicBadgeText;
        }
        private object get_288_RoomMemberViewModel_MicBadgeTooltip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.MicBadgeTooltip;
        }
        private object get_289_RoomMemberViewModel_NetworkBadgeNormalVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetworkBadgeNormalVisibility;
        }
        private object get_290_RoomMemberViewModel_NetworkBadgeWarnVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetworkBadgeWarnVisibility;
        }
        private object get_291_RoomMemberViewModel_NetworkBadgeText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetworkBadgeText;
        }
        private object get_292_RoomMemberViewModel_NetworkBadgeTooltip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.NetworkBadgeTooltip;
        }
        private object get_293_RoomMemberViewModel_FamilyMismatchActive(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.FamilyMismatchActive;
        }
        private object get_294_RoomMemberViewModel_FamilyMismatchVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.FamilyMismatchVisibility;
        }
        private object get_295_RoomMemberViewModel_SampleRateMismatchToolTip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SampleRateMismatchToolTip;
        }
        private object get_296_RoomMemberViewModel_SampleRateMismatchVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SampleRateMismatchVisibility;
        }
        private object get_297_RoomMemberViewModel_SyncButtonVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SyncButtonVisibility;
        }
        private object get_298_RoomMemberViewModel_SyncButtonToolTip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SyncButtonToolTip;
        }
        private object get_299_RoomMemberViewModel_SyncButtonOpacity(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SyncButtonOpacity;
        }
        private object get_300_RoomMemberViewModel_IsBgmPlaying(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsBgmPlaying;
        }
        private void set_300_RoomMemberViewModel_IsBgmPlaying(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.IsBgmPlaying = (global::System.Boolean)Value;
        }
        private object get_301_RoomMemberViewModel_BgmBadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BgmBadgeVisibility;
        }
        private object get_302_RoomMemberViewModel_TransferBadgeText(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TransferBadgeText;
        }
        private object get_303_RoomMemberViewModel_TransferBadgeTooltip(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TransferBadgeTooltip;
        }
        private object get_304_RoomMemberViewModel_TransferBadgeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TransferBadgeVisibility;
        }
        private object get_305_RoomMemberViewModel_LocalBgmNoticeVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.LocalBgmNoticeVisibility;
        }
        private object get_306_RoomMemberViewModel_CanManageMembers(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.CanManageMembers;
        }
        private void set_306_RoomMemberViewModel_CanManageMembers(object instance, object Value)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            that.CanManageMembers = (global::System.Boolean)Value;
        }
        private object get_307_RoomMemberViewModel_ManageMembersVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.ManageMembersVisibility;
        }
        private object get_308_RoomMemberViewModel_Level(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.Level;
        }
        private object get_309_RoomMemberViewModel_MeterLevelTop(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.MeterLevelTop;
        }
        private object get_310_RoomMemberViewModel_MeterLevelR(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.MeterLevelR;
        }
        private object get_311_RoomMemberViewModel_IsStereoLevel(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsStereoLevel;
        }
        private object get_312_RoomMemberViewModel_BroadcastLevel(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.BroadcastLevel;
        }
        private object get_313_RoomMemberViewModel_TailVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.TailVisibility;
        }
        private object get_314_RoomMemberViewModel_SelfBgmRowVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfBgmRowVisibility;
        }
        private object get_315_RoomMemberViewModel_SelfAppRowVisibility(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfAppRowVisibility;
        }
        private object get_316_RoomMemberViewModel_SelfBgmVolume(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfBgmVolume;
        }
        private object get_317_RoomMemberViewModel_SelfBgmLevelTop(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfBgmLevelTop;
        }
        private object get_318_RoomMemberViewModel_SelfBgmLevelR(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfBgmLevelR;
        }
        private object get_319_RoomMemberViewModel_IsSelfBgmStereo(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.IsSelfBgmStereo;
        }
        private object get_320_RoomMemberViewModel_SelfAppVolume(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfAppVolume;
        }
        private object get_321_RoomMemberViewModel_SelfAppLevel(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfAppLevel;
        }
        private object get_322_RoomMemberViewModel_SelfAppLevelR(object instance)
        {
            var that = (global::PribeZa.RoomMemberViewModel)instance;
            return that.SelfAppLevelR;
        }
        private object get_323_LSSS_Room_RemoteDiagnosisFindings(object instance)
        {
            var that = (global::PribeZa.LSSS_Room)instance;
            return that.RemoteDiagnosisFindings;
        }
        private object get_324_RemoteDiagnosisFindingViewModel_Severity(object instance)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            return that.Severity;
        }
        private void set_324_RemoteDiagnosisFindingViewModel_Severity(object instance, object Value)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            that.Severity = (global::System.String)Value;
        }
        private object get_325_RemoteDiagnosisFindingViewModel_Title(object instance)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            return that.Title;
        }
        private void set_325_RemoteDiagnosisFindingViewModel_Title(object instance, object Value)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            that.Title = (global::System.String)Value;
        }
        private object get_326_RemoteDiagnosisFindingViewModel_Detail(object instance)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            return that.Detail;
        }
        private void set_326_RemoteDiagnosisFindingViewModel_Detail(object instance, object Value)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            that.Detail = (global::System.String)Value;
        }
        private object get_327_RemoteDiagnosisFindingViewModel_SuggestedAction(object instance)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            return that.SuggestedAction;
        }
        private void set_327_RemoteDiagnosisFindingViewModel_SuggestedAction(object instance, object Value)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            that.SuggestedAction = (global::System.String)Value;
        }
        private object get_328_RemoteDiagnosisFindingViewModel_Brush(object instance)
        {
            var that = (global::PribeZa.RemoteDiagnosisFindingViewModel)instance;
            return that.Brush;
        }
        private object get_329_NavigationView_PaneDisplayMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.PaneDisplayMode;
        }
        private void set_329_NavigationView_PaneDisplayMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.PaneDisplayMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode)Value;
        }
        private object get_330_NavigationView_IsSettingsVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsSettingsVisible;
        }
        private void set_330_NavigationView_IsSettingsVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsSettingsVisible = (global::System.Boolean)Value;
        }
        private object get_331_NavigationView_IsBackButtonVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsBackButtonVisible;
        }
        private void set_331_NavigationView_IsBackButtonVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsBackButtonVisible = (global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible)Value;
        }
        private object get_332_NavigationView_IsPaneToggleButtonVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsPaneToggleButtonVisible;
        }
        private void set_332_NavigationView_IsPaneToggleButtonVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsPaneToggleButtonVisible = (global::System.Boolean)Value;
        }
        private object get_333_NavigationView_OpenPaneLength(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.OpenPaneLength;
        }
        private void set_333_NavigationView_OpenPaneLength(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.OpenPaneLength = (global::System.Double)Value;
        }
        private object get_334_NavigationView_MenuItems(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.MenuItems;
        }
        private object get_335_NavigationView_AlwaysShowHeader(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.AlwaysShowHeader;
        }
        private void set_335_NavigationView_AlwaysShowHeader(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.AlwaysShowHeader = (global::System.Boolean)Value;
        }
        private object get_336_NavigationView_AutoSuggestBox(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.AutoSuggestBox;
        }
        private void set_336_NavigationView_AutoSuggestBox(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.AutoSuggestBox = (global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)Value;
        }
        private object get_337_NavigationView_CompactModeThresholdWidth(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.CompactModeThresholdWidth;
        }
        private void set_337_NavigationView_CompactModeThresholdWidth(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.CompactModeThresholdWidth = (global::System.Double)Value;
        }
        private object get_338_NavigationView_CompactPaneLength(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.CompactPaneLength;
        }
        private void set_338_NavigationView_CompactPaneLength(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.CompactPaneLength = (global::System.Double)Value;
        }
        private object get_339_NavigationView_ContentOverlay(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.ContentOverlay;
        }
        private void set_339_NavigationView_ContentOverlay(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.ContentOverlay = (global::Microsoft.UI.Xaml.UIElement)Value;
        }
        private object get_340_NavigationView_DisplayMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.DisplayMode;
        }
        private object get_341_NavigationView_ExpandedModeThresholdWidth(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.ExpandedModeThresholdWidth;
        }
        private void set_341_NavigationView_ExpandedModeThresholdWidth(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.ExpandedModeThresholdWidth = (global::System.Double)Value;
        }
        private object get_342_NavigationView_FooterMenuItems(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.FooterMenuItems;
        }
        private object get_343_NavigationView_FooterMenuItemsSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.FooterMenuItemsSource;
        }
        private void set_343_NavigationView_FooterMenuItemsSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.FooterMenuItemsSource = (global::System.Object)Value;
        }
        private object get_344_NavigationView_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.Header;
        }
        private void set_344_NavigationView_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.Header = (global::System.Object)Value;
        }
        private object get_345_NavigationView_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.HeaderTemplate;
        }
        private void set_345_NavigationView_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_346_NavigationView_IsBackEnabled(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsBackEnabled;
        }
        private void set_346_NavigationView_IsBackEnabled(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsBackEnabled = (global::System.Boolean)Value;
        }
        private object get_347_NavigationView_IsPaneOpen(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsPaneOpen;
        }
        private void set_347_NavigationView_IsPaneOpen(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsPaneOpen = (global::System.Boolean)Value;
        }
        private object get_348_NavigationView_IsPaneVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsPaneVisible;
        }
        private void set_348_NavigationView_IsPaneVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsPaneVisible = (global::System.Boolean)Value;
        }
        private object get_349_NavigationView_IsTitleBarAutoPaddingEnabled(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.IsTitleBarAutoPaddingEnabled;
        }
        private void set_349_NavigationView_IsTitleBarAutoPaddingEnabled(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.IsTitleBarAutoPaddingEnabled = (global::System.Boolean)Value;
        }
        private object get_350_NavigationView_MenuItemContainerStyle(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.MenuItemContainerStyle;
        }
        private void set_350_NavigationView_MenuItemContainerStyle(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.MenuItemContainerStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        private object get_351_NavigationView_MenuItemContainerStyleSelector(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.MenuItemContainerStyleSelector;
        }
        private void set_351_NavigationView_MenuItemContainerStyleSelector(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.MenuItemContainerStyleSelector = (global::Microsoft.UI.Xaml.Controls.StyleSelector)Value;
        }
        private object get_352_NavigationView_MenuItemTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.MenuItemTemplate;
        }
        private void set_352_NavigationView_MenuItemTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.MenuItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_353_NavigationView_MenuItemTemplateSelector(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.MenuItemTemplateSelector;
        }
        private void set_353_NavigationView_MenuItemTemplateSelector(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.MenuItemTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }
        private object get_354_NavigationView_MenuItemsSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.MenuItemsSource;
        }
        private void set_354_NavigationView_MenuItemsSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.MenuItemsSource = (global::System.Object)Value;
        }
        private object get_355_NavigationView_OverflowLabelMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.OverflowLabelMode;
        }
        private void set_355_NavigationView_OverflowLabelMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.OverflowLabelMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode)Value;
        }
        private object get_356_NavigationView_PaneCustomContent(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.PaneCustomContent;
        }
        private void set_356_NavigationView_PaneCustomContent(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.PaneCustomContent = (global::Microsoft.UI.Xaml.UIElement)Value;
        }
        private object get_357_NavigationView_PaneFooter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.PaneFooter;
        }
        private void set_357_NavigationView_PaneFooter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.PaneFooter = (global::Microsoft.UI.Xaml.UIElement)Value;
        }
        private object get_358_NavigationView_PaneHeader(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.PaneHeader;
        }
        private void set_358_NavigationView_PaneHeader(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.PaneHeader = (global::Microsoft.UI.Xaml.UIElement)Value;
        }
        private object get_359_NavigationView_PaneTitle(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.PaneTitle;
        }
        private void set_359_NavigationView_PaneTitle(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.PaneTitle = (global::System.String)Value;
        }
        private object get_360_NavigationView_PaneToggleButtonStyle(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.PaneToggleButtonStyle;
        }
        private void set_360_NavigationView_PaneToggleButtonStyle(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.PaneToggleButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        private object get_361_NavigationView_SelectedItem(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.SelectedItem;
        }
        private void set_361_NavigationView_SelectedItem(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.SelectedItem = (global::System.Object)Value;
        }
        private object get_362_NavigationView_SelectionFollowsFocus(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.SelectionFollowsFocus;
        }
        private void set_362_NavigationView_SelectionFollowsFocus(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.SelectionFollowsFocus = (global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus)Value;
        }
        private object get_363_NavigationView_SettingsItem(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.SettingsItem;
        }
        private object get_364_NavigationView_ShoulderNavigationEnabled(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.ShoulderNavigationEnabled;
        }
        private void set_364_NavigationView_ShoulderNavigationEnabled(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            that.ShoulderNavigationEnabled = (global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled)Value;
        }
        private object get_365_NavigationView_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationView)instance;
            return that.TemplateSettings;
        }
        private object get_366_NavigationViewItem_InfoBadge(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.InfoBadge;
        }
        private void set_366_NavigationViewItem_InfoBadge(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.InfoBadge = (global::Microsoft.UI.Xaml.Controls.InfoBadge)Value;
        }
        private object get_367_NavigationViewItem_CompactPaneLength(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.CompactPaneLength;
        }
        private object get_368_NavigationViewItem_HasUnrealizedChildren(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.HasUnrealizedChildren;
        }
        private void set_368_NavigationViewItem_HasUnrealizedChildren(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.HasUnrealizedChildren = (global::System.Boolean)Value;
        }
        private object get_369_NavigationViewItem_Icon(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.Icon;
        }
        private void set_369_NavigationViewItem_Icon(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.Icon = (global::Microsoft.UI.Xaml.Controls.IconElement)Value;
        }
        private object get_370_NavigationViewItem_IsChildSelected(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.IsChildSelected;
        }
        private void set_370_NavigationViewItem_IsChildSelected(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.IsChildSelected = (global::System.Boolean)Value;
        }
        private object get_371_NavigationViewItem_IsExpanded(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.IsExpanded;
        }
        private void set_371_NavigationViewItem_IsExpanded(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.IsExpanded = (global::System.Boolean)Value;
        }
        private object get_372_NavigationViewItem_MenuItems(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.MenuItems;
        }
        private object get_373_NavigationViewItem_MenuItemsSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.MenuItemsSource;
        }
        private void set_373_NavigationViewItem_MenuItemsSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.MenuItemsSource = (global::System.Object)Value;
        }
        private object get_374_NavigationViewItem_SelectsOnInvoked(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.SelectsOnInvoked;
        }
        private void set_374_NavigationViewItem_SelectsOnInvoked(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.SelectsOnInvoked = (global::System.Boolean)Value;
        }
        private object get_375_NavigationViewItemBase_IsSelected(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance;
            return that.IsSelected;
        }
        private void set_375_NavigationViewItemBase_IsSelected(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance;
            that.IsSelected = (global::System.Boolean)Value;
        }
        private object get_376_BufferSizeToolTipConverter_RequestPrecision(object instance)
        {
            var that = (global::PribeZa.BufferSizeToolTipConverter)instance;
            return that.RequestPrecision;
        }
        private void set_376_BufferSizeToolTipConverter_RequestPrecision(object instance, object Value)
        {
            var that = (global::PribeZa.BufferSizeToolTipConverter)instance;
            that.RequestPrecision = (global::System.Boolean)Value;
        }
        private object get_377_LSSS_Setting_AvatarRows(object instance)
        {
            var that = (global::PribeZa.LSSS_Setting)instance;
            return that.AvatarRows;
        }
        private object get_378_AvatarLibraryRowVm_Id(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.Id;
        }
        private object get_379_AvatarLibraryRowVm_Name(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.Name;
        }
        private void set_379_AvatarLibraryRowVm_Name(object instance, object Value)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            that.Name = (global::System.String)Value;
        }
        private object get_380_AvatarLibraryRowVm_IsActive(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.IsActive;
        }
        private void set_380_AvatarLibraryRowVm_IsActive(object instance, object Value)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            that.IsActive = (global::System.Boolean)Value;
        }
        private object get_381_AvatarLibraryRowVm_Thumbnail(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.Thumbnail;
        }
        private object get_382_AvatarLibraryRowVm_ActiveVisibility(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.ActiveVisibility;
        }
        private object get_383_AvatarLibraryRowVm_VrmVisibility(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.VrmVisibility;
        }
        private object get_384_AvatarLibraryRowVm_SwitchVisibility(object instance)
        {
            var that = (global::PribeZa.AvatarLibraryRowVm)instance;
            return that.SwitchVisibility;
        }
        private object get_385_TabView_TabItems(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabItems;
        }
        private object get_386_TabView_IsAddTabButtonVisible(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.IsAddTabButtonVisible;
        }
        private void set_386_TabView_IsAddTabButtonVisible(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.IsAddTabButtonVisible = (global::System.Boolean)Value;
        }
        private object get_387_TabView_CanReorderTabs(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.CanReorderTabs;
        }
        private void set_387_TabView_CanReorderTabs(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.CanReorderTabs = (global::System.Boolean)Value;
        }
        private object get_388_TabView_CanDragTabs(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.CanDragTabs;
        }
        private void set_388_TabView_CanDragTabs(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.CanDragTabs = (global::System.Boolean)Value;
        }
        private object get_389_TabView_AddTabButtonCommand(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.AddTabButtonCommand;
        }
        private void set_389_TabView_AddTabButtonCommand(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.AddTabButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_390_TabView_AddTabButtonCommandParameter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.AddTabButtonCommandParameter;
        }
        private void set_390_TabView_AddTabButtonCommandParameter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.AddTabButtonCommandParameter = (global::System.Object)Value;
        }
        private object get_391_TabView_AllowDropTabs(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.AllowDropTabs;
        }
        private void set_391_TabView_AllowDropTabs(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.AllowDropTabs = (global::System.Boolean)Value;
        }
        private object get_392_TabView_CanTearOutTabs(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.CanTearOutTabs;
        }
        private void set_392_TabView_CanTearOutTabs(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.CanTearOutTabs = (global::System.Boolean)Value;
        }
        private object get_393_TabView_CloseButtonOverlayMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.CloseButtonOverlayMode;
        }
        private void set_393_TabView_CloseButtonOverlayMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.CloseButtonOverlayMode = (global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode)Value;
        }
        private object get_394_TabView_SelectedIndex(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.SelectedIndex;
        }
        private void set_394_TabView_SelectedIndex(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.SelectedIndex = (global::System.Int32)Value;
        }
        private object get_395_TabView_SelectedItem(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.SelectedItem;
        }
        private void set_395_TabView_SelectedItem(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.SelectedItem = (global::System.Object)Value;
        }
        private object get_396_TabView_TabItemTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabItemTemplate;
        }
        private void set_396_TabView_TabItemTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_397_TabView_TabItemTemplateSelector(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabItemTemplateSelector;
        }
        private void set_397_TabView_TabItemTemplateSelector(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabItemTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }
        private object get_398_TabView_TabItemsSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabItemsSource;
        }
        private void set_398_TabView_TabItemsSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabItemsSource = (global::System.Object)Value;
        }
        private object get_399_TabView_TabStripFooter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabStripFooter;
        }
        private void set_399_TabView_TabStripFooter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabStripFooter = (global::System.Object)Value;
        }
        private object get_400_TabView_TabStripFooterTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabStripFooterTemplate;
        }
        private void set_400_TabView_TabStripFooterTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabStripFooterTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_401_TabView_TabStripHeader(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabStripHeader;
        }
        private void set_401_TabView_TabStripHeader(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabStripHeader = (global::System.Object)Value;
        }
        private object get_402_TabView_TabStripHeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabStripHeaderTemplate;
        }
        private void set_402_TabView_TabStripHeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabStripHeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_403_TabView_TabWidthMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            return that.TabWidthMode;
        }
        private void set_403_TabView_TabWidthMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabView)instance;
            that.TabWidthMode = (global::Microsoft.UI.Xaml.Controls.TabViewWidthMode)Value;
        }
        private object get_404_TabViewItem_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            return that.Header;
        }
        private void set_404_TabViewItem_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            that.Header = (global::System.Object)Value;
        }
        private object get_405_TabViewItem_IsClosable(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            return that.IsClosable;
        }
        private void set_405_TabViewItem_IsClosable(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            that.IsClosable = (global::System.Boolean)Value;
        }
        private object get_406_TabViewItem_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            return that.HeaderTemplate;
        }
        private void set_406_TabViewItem_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_407_TabViewItem_IconSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            return that.IconSource;
        }
        private void set_407_TabViewItem_IconSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            that.IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_408_TabViewItem_TabViewTemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TabViewItem)instance;
            return that.TabViewTemplateSettings;
        }
        private object get_409_MainWindow_TitleBarMenuBudget(object instance)
        {
            var that = (global::PribeZa.MainWindow)instance;
            return that.TitleBarMenuBudget;
        }
        private object get_410_MainWindow_CurrentPage(object instance)
        {
            var that = (global::PribeZa.MainWindow)instance;
            return that.CurrentPage;
        }
        private object get_411_CornerRadius_TopLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopLeft;
        }
        private void set_411_CornerRadius_TopLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopLeft = (global::System.Double)Value;
        }
        private object get_412_CornerRadius_TopRight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopRight;
        }
        private void set_412_CornerRadius_TopRight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopRight = (global::System.Double)Value;
        }
        private object get_413_CornerRadius_BottomRight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomRight;
        }
        private void set_413_CornerRadius_BottomRight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomRight = (global::System.Double)Value;
        }
        private object get_414_CornerRadius_BottomLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomLeft;
        }
        private void set_414_CornerRadius_BottomLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomLeft = (global::System.Double)Value;
        }
        private object get_415_Thickness_Left(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Left;
        }
        private void set_415_Thickness_Left(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Left = (global::System.Double)Value;
        }
        private object get_416_Thickness_Top(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Top;
        }
        private void set_416_Thickness_Top(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Top = (global::System.Double)Value;
        }
        private object get_417_Thickness_Right(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Right;
        }
        private void set_417_Thickness_Right(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Right = (global::System.Double)Value;
        }
        private object get_418_Thickness_Bottom(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Bottom;
        }
        private void set_418_Thickness_Bottom(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Bottom = (global::System.Double)Value;
        }
        private object get_419_TreeViewNode_Children(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Children;
        }
        private object get_420_TreeViewNode_Content(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Content;
        }
        private void set_420_TreeViewNode_Content(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            that.Content = (global::System.Object)Value;
        }
        private object get_421_TreeViewNode_Depth(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Depth;
        }
        private object get_422_TreeViewNode_HasChildren(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.HasChildren;
        }
        private object get_423_TreeViewNode_HasUnrealizedChildren(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.HasUnrealizedChildren;
        }
        private void set_423_TreeViewNode_HasUnrealizedChildren(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            that.HasUnrealizedChildren = (global::System.Boolean)Value;
        }
        private object get_424_TreeViewNode_IsExpanded(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.IsExpanded;
        }
        private void set_424_TreeViewNode_IsExpanded(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            that.IsExpanded = (global::System.Boolean)Value;
        }
        private object get_425_TreeViewNode_Parent(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Parent;
        }
        private void VectorAdd_50_Collection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.LineItem>)instance).Add((global::PribeZa.LineItem)item);
        }
        private void VectorAdd_63_IList(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>)instance).Add((global::Microsoft.UI.Xaml.Controls.SelectorBarItem)item);
        }
        private void VectorAdd_77_ObservableCollection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.PlaylistItemViewModel>)instance).Add((global::PribeZa.PlaylistItemViewModel)item);
        }
        private void VectorAdd_78_Collection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.PlaylistItemViewModel>)instance).Add((global::PribeZa.PlaylistItemViewModel)item);
        }
        private void VectorAdd_106_ObservableCollection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.RoomMemberViewModel>)instance).Add((global::PribeZa.RoomMemberViewModel)item);
        }
        private void VectorAdd_107_Collection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.RoomMemberViewModel>)instance).Add((global::PribeZa.RoomMemberViewModel)item);
        }
        private void VectorAdd_114_ObservableCollection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.RemoteDiagnosisFindingViewModel>)instance).Add((global::PribeZa.RemoteDiagnosisFindingViewModel)item);
        }
        private void VectorAdd_115_Collection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.RemoteDiagnosisFindingViewModel>)instance).Add((global::PribeZa.RemoteDiagnosisFindingViewModel)item);
        }
        private void VectorAdd_121_IList(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::System.Object>)instance).Add((global::System.Object)item);
        }
        private void VectorAdd_133_ObservableCollection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.AvatarLibraryRowVm>)instance).Add((global::PribeZa.AvatarLibraryRowVm)item);
        }
        private void VectorAdd_134_Collection(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::PribeZa.AvatarLibraryRowVm>)instance).Add((global::PribeZa.AvatarLibraryRowVm)item);
        }
        private void VectorAdd_151_IList(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance).Add((global::Microsoft.UI.Xaml.Controls.TreeViewNode)item);
        }
    }
}

#pragma warning restore 1591
