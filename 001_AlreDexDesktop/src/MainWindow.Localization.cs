/*
 * Relabels the main window in the current language: ApplyTranslations looks up each caption,
 * header and item text with I18nService.T by key and writes it onto the named controls. A few
 * choices read shared state at call time: _protocolService.ActiveMode decides between protocol and
 * OCR wording, CmbOutputType's selection picks the address label, and _captureManager's input type
 * and summary decide the capture status line. Parts whose text depends on state are handed to
 * helpers (vMix mapping rows, sport controls, custom rule dropdown, inline formats, draw mode,
 * license panel), and grids and lists are refreshed after their items change so they redraw with
 * the new strings. Captions are overwritten on each call, so running it again after a language or
 * mode change brings the mode-dependent wording up to date.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Writes the current language into the labelled controls in one pass and returns nothing.
        /// Assignments behind an if (X != null) test are skipped when that control reference is
        /// null. Unguarded assignments assume the control exists and would throw
        /// NullReferenceException if it were null, so the method should only run once the named
        /// elements are in place.
        /// </summary>
        private void ApplyTranslations()
        {
            // The app.title key feeds both the window's own Title and the heading text inside the
            // window, so one translation entry keeps the two the same.
            Title = I18nService.T("app.title");
            TxtAppTitle.Text = I18nService.T("app.title");
            TxtAppSubtitle.Text = I18nService.T("app.subtitle");
            // The theme and fullscreen captions come from their own helpers rather than a direct
            // key lookup here, so those methods choose the wording.
            UpdateThemeButtonLabel();
            UpdateFullscreenButtonLabel();
            if (BtnTopSaveProfile != null) BtnTopSaveProfile.Content = I18nService.T("ocr.btn_save_fields_json");
            if (BtnTopLoadProfile != null) BtnTopLoadProfile.Content = I18nService.T("ocr.btn_load_fields_json");
            BtnOpenWizard.Content = I18nService.T("wizard.open");
            BtnProtoFindConsole.Content = I18nService.T("wizard.find_button");
            if (CbiBaudAuto != null) CbiBaudAuto.Content = I18nService.T("protocol.baud_auto");
            // The ?? "" on this and the other tab buttons turns a null lookup result into an empty
            // caption rather than a null Content.
            BtnNavTab1.Content = I18nService.T("tabs.tab1_capture_corners") ?? "";
            // The second tab holds either the protocol field table or the OCR digit setup, and the
            // caption follows _protocolService.ActiveMode. Any mode other than CameraOcr counts as
            // protocol, so switching the mode without re-running this leaves the old caption
            // showing.
            BtnNavTab2.Content = _protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr ? I18nService.T("tabs.tab2_protocol_fields") : I18nService.T("tabs.tab2_ocr_digits");
            BtnNavTab3.Content = I18nService.T("tabs.tab3_outputs") ?? "";
            BtnNavTab4.Content = I18nService.T("tabs.tab4_live_console") ?? "";
            BtnNavTab5.Content = I18nService.T("tabs.tab5_license_system") ?? "";

            LblTab1Subtitle.Text = I18nService.T("tabs.tab1_subtitle");
            LblTab5Subtitle.Text = I18nService.T("tabs.tab5_subtitle");

            // BtnStepNextToTab2 and BtnProtoStepToTab2 both lead to tab 2 but read different keys
            // (tabs.btn_next_step2 and protocol.btn_next_step2), so their captions can differ per
            // language.
            if (BtnStepNextToTab2 != null) BtnStepNextToTab2.Content = I18nService.T("tabs.btn_next_step2");
            if (BtnProtoStepToTab2 != null) BtnProtoStepToTab2.Content = I18nService.T("protocol.btn_next_step2");
            // BtnStepNextToTab3 and BtnStepNextToTab3Proto share one key, so the OCR path and the
            // protocol path into tab 3 show the same caption.
            if (BtnStepNextToTab3 != null) BtnStepNextToTab3.Content = I18nService.T("tabs.btn_next_step3");
            if (BtnStepNextToTab3Proto != null) BtnStepNextToTab3Proto.Content = I18nService.T("tabs.btn_next_step3");
            if (BtnStepNextToTab4 != null) BtnStepNextToTab4.Content = I18nService.T("tabs.btn_next_step4");

            // OUTPUT / TAB3 LOCALIZATION ELEMENTS
            LblOutputTabTitle.Text = I18nService.T("output.title");
            LblOutputTabSubtitle.Text = I18nService.T("output.subtitle");
            LblFirebaseCard.Text = I18nService.T("firebase.title");
            // The Firebase card title is set first; the rest of the card's content is left to
            // UpdateFirebaseCard rather than set line by line here.
            UpdateFirebaseCard();
            LblOutputType.Text = I18nService.T("output.type_label");
            LblOutputChannelName.Text = I18nService.T("output.channel_name_label");
            // The address label follows the selected output type. When CmbOutputType.SelectedIndex
            // equals the integer value of ScoreboardOutputType.FirebaseRealtimeDb it shows the
            // Firebase path caption, otherwise the host/URL caption, so the combo items must sit
            // in enum order. If CmbOutputType is null, ?. makes the left side null and the
            // comparison false. With nothing selected SelectedIndex is -1. Both of these cases
            // fall to the host/URL caption.
            LblOutputHostOrUrl.Text = CmbOutputType?.SelectedIndex == (int)ScoreboardOutputType.FirebaseRealtimeDb ? I18nService.T("output.firebase_path_label") : I18nService.T("output.host_or_url_label");
            if (LblFirebaseSubPath != null)
                LblFirebaseSubPath.Text = I18nService.T("output.firebase_subpath_label");
            LblVmixInputNum.Text = I18nService.T("output.vmix_input_label");
            LblOutputMethodOrLayer.Text = I18nService.T("output.method_or_layer_label");
            LblOutputFilePath.Text = I18nService.T("output.file_path_label");
            LblOutputPadding.Text = I18nService.T("output.padding_label");

            // Combo items only get new Content. Their order and the current selection stay as they
            // are, so the SelectedIndex comparison above still matches after a language switch.
            if (CbiOutVmix != null) CbiOutVmix.Content = I18nService.T("output.types.vmix");
            if (CbiOutVmix2 != null) CbiOutVmix2.Content = I18nService.T("output.types.vmix2");
            if (CbiOutTxt != null) CbiOutTxt.Content = I18nService.T("output.types.txt");
            if (CbiOutMultiTxt != null) CbiOutMultiTxt.Content = I18nService.T("output.types.multi_txt");
            if (CbiOutXml != null) CbiOutXml.Content = I18nService.T("output.types.xml");
            if (CbiOutCsv != null) CbiOutCsv.Content = I18nService.T("output.types.csv");
            if (CbiOutHttpSvc != null) CbiOutHttpSvc.Content = I18nService.T("output.types.http_service");
            if (CbiOutHttpClient != null) CbiOutHttpClient.Content = I18nService.T("output.types.http_client");
            if (CbiOutCaspar != null) CbiOutCaspar.Content = I18nService.T("output.types.caspar");
            if (CbiOutTriCaster != null) CbiOutTriCaster.Content = I18nService.T("output.types.tricaster");
            if (CbiOutUdp != null) CbiOutUdp.Content = I18nService.T("output.types.udp");
            if (CbiOutTcp != null) CbiOutTcp.Content = I18nService.T("output.types.tcp");
            if (CbiOutFibaJson != null) CbiOutFibaJson.Content = I18nService.T("output.types.fiba_json");
            if (CbiOutAscii26 != null) CbiOutAscii26.Content = I18nService.T("output.types.ascii26");
            if (CbiOutFirebase != null) CbiOutFirebase.Content = I18nService.T("output.types.firebase");

            // The padding choices likewise change only their text; the selected padding is
            // untouched.
            if (CbiPadNone != null) CbiPadNone.Content = I18nService.T("output.padding_none");
            if (CbiPadSpace != null) CbiPadSpace.Content = I18nService.T("output.padding_space");
            if (CbiPadZero != null) CbiPadZero.Content = I18nService.T("output.padding_zero");

            if (BtnBrowseOutputPath != null) BtnBrowseOutputPath.Content = I18nService.T("output.btn_browse");
            if (BtnOpenExportFolder != null) BtnOpenExportFolder.Content = I18nService.T("output.btn_open_folder");
            if (BtnOpenExportFolderQuick != null) BtnOpenExportFolderQuick.Content = I18nService.T("output.btn_open_export_folder");
            if (BtnFetchVmixFields != null) BtnFetchVmixFields.Content = I18nService.T("output.btn_fetch_vmix_fields");
            if (LblVmixMappingTitle != null) LblVmixMappingTitle.Text = I18nService.T("output.vmix_mapping_title");
            if (BtnResetVmixFieldMappings != null) BtnResetVmixFieldMappings.Content = I18nService.T("output.btn_reset_vmix_mapping");
            if (TxtVmixFetchStatus != null) TxtVmixFetchStatus.Text = I18nService.T("output.vmix_mapping_hint");
            // These two check boxes are assigned without a null test, so they must exist whenever
            // this runs.
            ChkOutputOncePerSec.Content = I18nService.T("output.send_once_per_sec");
            ChkOutputEnabled.Content = I18nService.T("output.channel_enabled");
            BtnSaveOutputChannel.Content = I18nService.T("output.btn_save_channel") ?? "";
            BtnAddNewOutputChannel.Content = I18nService.T("output.btn_add_channel") ?? "";

            LblTestDataHeader.Text = I18nService.T("output.test_data_header");
            BtnSendTestData.Content = I18nService.T("output.btn_send_test_data") ?? "";
            BtnClearTestData.Content = I18nService.T("output.btn_clear_test_data") ?? "";

            LblActiveOutputsListTitle.Text = I18nService.T("output.active_list_title");
            BtnToggleSelectedOutput.Content = I18nService.T("output.btn_toggle_channel") ?? "";
            BtnDeleteOutputChannel.Content = I18nService.T("output.btn_delete_channel") ?? "";

            LblQuickEndpointsTitle.Text = I18nService.T("output.quick_endpoints_title");
            LblLiveOutputInspectorTitle.Text = I18nService.T("output.live_preview_title");
            // Items.Refresh regenerates the list's item containers, so text they compute from the
            // current language is evaluated again. ?. skips the refresh when the list reference is
            // null.
            ListActiveOutputs?.Items.Refresh();

            // The vMix mapping rows are rebuilt as a whole by RebuildVmixFieldMappingRows rather
            // than relabelled here, so the row text comes from that method.
            RebuildVmixFieldMappingRows();
            // TAB1/TAB2 LOCALIZATION ELEMENTS
            LblCornersTitle.Text = I18nService.T("ocr.corners_title");
            LblTab1WarpedTitle.Text = I18nService.T("ocr.warped_preview");
            // LblTab1WarpedTitle and LblLiveMonitorLeft share ocr.warped_preview.
            // LblLiveMonitorRight uses ocr.preprocessed_view, the same key as LblPreprocessedView
            // further down, so each pair always shows identical text.
            LblLiveMonitorLeft.Text = I18nService.T("ocr.warped_preview");
            LblLiveMonitorRight.Text = I18nService.T("ocr.preprocessed_view");
            BtnResetCorners.Content = I18nService.T("app.reset") ?? "";
            BtnAutoCorners.Content = I18nService.T("ocr.auto_detect_corners") ?? "";
            BtnLoadVideoFile.Content = I18nService.T("app.select_video_file") ?? "";

            // CAPTURE LOCALIZATION
            LblCaptureDialogTitle.Text = I18nService.T("capture.title");
            LblCaptureInputType.Text = I18nService.T("capture.input_type_label");
            RbInputLocalDevice.Content = I18nService.T("capture.type_local_device");
            RbInputNdi.Content = I18nService.T("capture.type_ndi");
            RbInputOmt.Content = I18nService.T("capture.type_omt");
            RbInputRtsp.Content = I18nService.T("capture.type_rtsp");
            RbInputRtmp.Content = I18nService.T("capture.type_rtmp");
            RbInputSrt.Content = I18nService.T("capture.type_srt");
            RbInputDeckLink.Content = I18nService.T("capture.type_decklink");
            RbInputSimulation.Content = I18nService.T("capture.type_simulation");

            // PROTOCOL SOURCE LOCALIZATION
            if (LblDataProtocolsGroup != null) LblDataProtocolsGroup.Text = I18nService.T("protocol.group_title");
            if (RbInputProtoBinary40 != null) RbInputProtoBinary40.Content = I18nService.T("protocol.type_binary40");
            if (RbInputProtoAscii26 != null) RbInputProtoAscii26.Content = I18nService.T("protocol.type_ascii26");
            if (RbInputProtoFibaJson != null) RbInputProtoFibaJson.Content = I18nService.T("protocol.type_fiba_json");
            if (RbInputProtoStramatel != null) RbInputProtoStramatel.Content = I18nService.T("protocol.type_stramatel");
            if (RbInputProtoBodet != null) RbInputProtoBodet.Content = I18nService.T("protocol.type_bodet");
            if (RbInputProtoDaktronics != null) RbInputProtoDaktronics.Content = I18nService.T("protocol.type_daktronics");
            if (RbInputProtoSwissTiming != null) RbInputProtoSwissTiming.Content = I18nService.T("protocol.type_swisstiming");
            if (RbInputProtoCustomAuto != null) RbInputProtoCustomAuto.Content = I18nService.T("protocol.type_custom_auto");
            if (LblProtoSportBranch != null) LblProtoSportBranch.Text = I18nService.T("protocol.sport_branch_label");
            if (CbiSportBasketball != null) CbiSportBasketball.Content = I18nService.T("protocol.sport_basketball");
            if (CbiSportVolleyball != null) CbiSportVolleyball.Content = I18nService.T("protocol.sport_volleyball");
            if (CbiSportHandball != null) CbiSportHandball.Content = I18nService.T("protocol.sport_handball");
            if (CbiSportFootball != null) CbiSportFootball.Content = I18nService.T("protocol.sport_football");
            if (CbiSportIceHockey != null) CbiSportIceHockey.Content = I18nService.T("protocol.sport_ice_hockey");
            if (CbiSportWaterPolo != null) CbiSportWaterPolo.Content = I18nService.T("protocol.sport_water_polo");
            if (CbiSportTennis != null) CbiSportTennis.Content = I18nService.T("protocol.sport_tennis");
            if (LblProtoLinkMode != null) LblProtoLinkMode.Text = I18nService.T("protocol.link_mode_label");
            if (CbiProtoLinkSerial != null) CbiProtoLinkSerial.Content = I18nService.T("protocol.link_serial");
            if (CbiProtoLinkNetwork != null) CbiProtoLinkNetwork.Content = I18nService.T("protocol.link_network");
            if (LblCustomProtoTitle != null) LblCustomProtoTitle.Text = I18nService.T("protocol.custom_title");
            if (LblCustomProtoSubtitle != null) LblCustomProtoSubtitle.Text = I18nService.T("protocol.custom_subtitle");
            if (LblCustomLearnHeader != null) LblCustomLearnHeader.Text = I18nService.T("protocol.custom_learn_header");
            // The learn labels use protocol.fields.* keys such as protocol.fields.Time, so each
            // label reads the same as any other text looked up under that field key.
            if (LblLearnTime != null) LblLearnTime.Text = I18nService.T("protocol.fields.Time");
            if (LblLearnShot != null) LblLearnShot.Text = I18nService.T("protocol.fields.ShotClock");
            if (LblLearnHome != null) LblLearnHome.Text = I18nService.T("protocol.fields.HomeScore");
            if (LblLearnAway != null) LblLearnAway.Text = I18nService.T("protocol.fields.AwayScore");
            if (LblLearnPeriod != null) LblLearnPeriod.Text = I18nService.T("protocol.fields.Period");
            if (BtnCustomAutoLearn != null) BtnCustomAutoLearn.Content = I18nService.T("protocol.custom_btn_auto_learn");
            if (LblCustomManualHeader != null) LblCustomManualHeader.Text = I18nService.T("protocol.custom_manual_header");
            if (LblCustomFieldSelect != null) LblCustomFieldSelect.Text = I18nService.T("protocol.custom_field_label");
            if (LblCustomOffset != null) LblCustomOffset.Text = I18nService.T("protocol.custom_offset_label");
            if (LblCustomLength != null) LblCustomLength.Text = I18nService.T("protocol.custom_len_label");
            if (LblCustomMode != null) LblCustomMode.Text = I18nService.T("protocol.custom_mode_label");
            if (CbiCustomModeAscii != null) CbiCustomModeAscii.Content = I18nService.T("protocol.custom_mode_ascii");
            if (CbiCustomModeBinary != null) CbiCustomModeBinary.Content = I18nService.T("protocol.custom_mode_binary");
            if (CbiCustomModeBcd != null) CbiCustomModeBcd.Content = I18nService.T("protocol.custom_mode_bcd");
            if (CbiCustomModeDelim != null) CbiCustomModeDelim.Content = I18nService.T("protocol.custom_mode_delim");
            if (BtnCustomSaveManualRule != null) BtnCustomSaveManualRule.Content = I18nService.T("protocol.custom_btn_save_rule");
            if (BtnCustomResetRules != null) BtnCustomResetRules.Content = I18nService.T("protocol.custom_btn_reset_rules");
            if (LblProtoTransportType != null) LblProtoTransportType.Text = I18nService.T("protocol.transport_type_label");
            if (CbiProtoTransTcpServer != null) CbiProtoTransTcpServer.Content = I18nService.T("protocol.trans_tcp_server");
            if (CbiProtoTransTcpClient != null) CbiProtoTransTcpClient.Content = I18nService.T("protocol.trans_tcp_client");
            if (CbiProtoTransUdp != null) CbiProtoTransUdp.Content = I18nService.T("protocol.trans_udp");
            if (LblProtoComPort != null) LblProtoComPort.Text = I18nService.T("protocol.com_port_label");
            if (BtnRefreshComPorts != null) BtnRefreshComPorts.Content = I18nService.T("protocol.btn_refresh_com");
            if (LblProtoBaudRate != null) LblProtoBaudRate.Text = I18nService.T("protocol.baud_rate_label");
            if (LblProtoHostIp != null) LblProtoHostIp.Text = I18nService.T("protocol.host_console_label");
            // The sport controls are updated from ActiveMode as read now, the same value that
            // chose the tab 2 caption earlier in this call.
            UpdateProtocolSportControls(_protocolService.ActiveMode);
            if (LblProtoPort != null) LblProtoPort.Text = I18nService.T("protocol.port_label");
            if (LblProtoOverviewTitle != null) LblProtoOverviewTitle.Text = I18nService.T("protocol.overview_title");
            if (LblProtoOverviewSub != null) LblProtoOverviewSub.Text = I18nService.T("protocol.overview_subtitle");
            if (LblRawPacketHeader != null) LblRawPacketHeader.Text = I18nService.T("protocol.raw_packet_header");
            if (BtnSampleProto1 != null) BtnSampleProto1.Content = I18nService.T("protocol.btn_sample1");
            if (BtnSampleProto2 != null) BtnSampleProto2.Content = I18nService.T("protocol.btn_sample2");
            if (BtnParseManualPacket != null) BtnParseManualPacket.Content = I18nService.T("protocol.btn_parse_packet");
            // The tab 1 preview columns and the tab 2 field table columns further down share the
            // protocol.col_* keys, so both tables carry matching headers.
            if (ColTab1ProtoName != null) ColTab1ProtoName.Header = I18nService.T("protocol.col_field_name");
            if (ColTab1ProtoSource != null) ColTab1ProtoSource.Header = I18nService.T("protocol.col_source_spec");
            if (ColTab1ProtoVal != null) ColTab1ProtoVal.Header = I18nService.T("protocol.col_live_value");
            if (ColTab1ProtoVmix != null) ColTab1ProtoVmix.Header = I18nService.T("protocol.col_vmix_target");
            if (LblProtoSettingsTitle != null) LblProtoSettingsTitle.Text = I18nService.T("protocol.settings_title");
            if (LblProtoSettingsSub != null) LblProtoSettingsSub.Text = I18nService.T("protocol.settings_subtitle");
            // Each option group header reuses the protocol.type_* key of its source radio button,
            // so a group's title matches the source name chosen above.
            if (LblBin40Header != null) LblBin40Header.Text = I18nService.T("protocol.type_binary40");
            if (ChkBin40Checksum != null) ChkBin40Checksum.Content = I18nService.T("protocol.opt_bin40_checksum");
            if (ChkBin40PenaltyPTo5 != null) ChkBin40PenaltyPTo5.Content = I18nService.T("protocol.opt_bin40_penalty");
            if (ChkBin40TimeoutInMain != null) ChkBin40TimeoutInMain.Content = I18nService.T("protocol.opt_bin40_timeout_main");
            if (ChkBin40BonusSymbol != null) ChkBin40BonusSymbol.Content = I18nService.T("protocol.opt_bin40_bonus_symbol");
            if (LblAscii26Header != null) LblAscii26Header.Text = I18nService.T("protocol.type_ascii26");
            if (ChkAsciiTrimScores != null) ChkAsciiTrimScores.Content = I18nService.T("protocol.opt_ascii_trim_scores");
            if (ChkAsciiTrimMins != null) ChkAsciiTrimMins.Content = I18nService.T("protocol.opt_ascii_trim_mins");
            if (ChkAsciiLastMinDot != null) ChkAsciiLastMinDot.Content = I18nService.T("protocol.opt_ascii_last_min_dot");
            if (ChkAsciiHideShotAA != null) ChkAsciiHideShotAA.Content = I18nService.T("protocol.opt_ascii_hide_shot_aa");
            if (ChkAsciiHoldTimeoutBlink != null) ChkAsciiHoldTimeoutBlink.Content = I18nService.T("protocol.opt_ascii_hold_timeout");
            if (ChkAsciiPeriodOrdinal != null) ChkAsciiPeriodOrdinal.Content = I18nService.T("protocol.opt_ascii_period_ordinal");
            if (LblFibaJsonHeader != null) LblFibaJsonHeader.Text = I18nService.T("protocol.type_fiba_json");
            if (ChkFibaTenthsLastMin != null) ChkFibaTenthsLastMin.Content = I18nService.T("protocol.opt_fiba_tenths_clock");
            if (ChkFibaShotTenths != null) ChkFibaShotTenths.Content = I18nService.T("protocol.opt_fiba_tenths_shot");
            if (ChkFibaHideShotZero != null) ChkFibaHideShotZero.Content = I18nService.T("protocol.opt_fiba_hide_shot_zero");
            if (ChkFibaIncludePlayers != null) ChkFibaIncludePlayers.Content = I18nService.T("protocol.opt_fiba_include_players");
            if (ChkFibaTimeoutInMain != null) ChkFibaTimeoutInMain.Content = I18nService.T("protocol.opt_fiba_timeout_main");
            if (LblTab2PacketTestTitle != null) LblTab2PacketTestTitle.Text = I18nService.T("protocol.quick_test_title");
            // The tab 2 sample buttons share protocol.btn_sample1 and btn_sample2 with
            // BtnSampleProto1 and BtnSampleProto2, so both pairs read alike.
            if (BtnTab2Sample1 != null) BtnTab2Sample1.Content = I18nService.T("protocol.btn_sample1");
            if (BtnTab2Sample2 != null) BtnTab2Sample2.Content = I18nService.T("protocol.btn_sample2");
            // This reset button borrows output.btn_reset_vmix_mapping, so it reads the same as
            // BtnResetVmixFieldMappings on the outputs tab.
            if (BtnResetProtoVmixNames != null) BtnResetProtoVmixNames.Content = I18nService.T("output.btn_reset_vmix_mapping");
            if (LblProtoFieldsTableTitle != null) LblProtoFieldsTableTitle.Text = I18nService.T("protocol.fields_table_title");
            if (LblProtoFieldsTableSub != null) LblProtoFieldsTableSub.Text = I18nService.T("protocol.fields_table_subtitle");
            if (ColProtoEnabled != null) ColProtoEnabled.Header = I18nService.T("protocol.col_enabled");
            if (ColProtoDisplayName != null) ColProtoDisplayName.Header = I18nService.T("protocol.col_field_name");
            if (ColProtoSourceSpec != null) ColProtoSourceSpec.Header = I18nService.T("protocol.col_source_spec");
            if (ColProtoCurrentVal != null) ColProtoCurrentVal.Header = I18nService.T("protocol.col_live_value");
            if (ColProtoVmixTarget != null) ColProtoVmixTarget.Header = I18nService.T("protocol.col_vmix_target");
            
            // Each active field is notified of the language change before the grids are refreshed.
            // In that order, the regenerated rows read from items that have already been notified.
            foreach (var pItem in _protocolService.ActiveFields)
            {
                pItem.NotifyLanguageChanged();
            }
            // Both protocol grids are refreshed. ?. skips either one whose reference is null.
            GridProtocolFieldsPreviewTab1?.Items.Refresh();
            GridProtocolFields?.Items.Refresh();
            // The custom rule field dropdown is filled after the fields have been notified, in the
            // same pass.
            PopulateCustomRuleFieldsDropdown();

            BtnScanCaptureSources.Content = I18nService.T("capture.btn_refresh_devices");
            BtnBrowseCaptureFile.Content = I18nService.T("capture.btn_browse_file");
            LblCaptureRes.Text = I18nService.T("capture.resolution_label");
            LblCaptureFps.Text = I18nService.T("capture.framerate_label");
            LblCaptureFormat.Text = I18nService.T("capture.format_label");
            LblCaptureProtocol.Text = I18nService.T("capture.protocol_label");
            TxtNdiSdkStatus.Text = I18nService.T("capture.ndi_sdk_ready") ?? "";

            BtnStopCapture.Content = I18nService.T("capture.btn_start_simulation");
            // The start button names either a console connection or a video capture. It uses the
            // same rule as the second tab: any mode other than CameraOcr.
            BtnStartCapture.Content = _protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr ? I18nService.T("protocol.btn_start_connection") : I18nService.T("capture.btn_start_capture");

            // With simulation input and a null or empty summary, the translated capture.status_sim
            // text is shown. Simulation with a non-empty summary, or any other input type, shows
            // ActiveSourceSummary as the capture manager holds it, untranslated, even when it is
            // empty.
            if (_captureManager.ActiveInputType == CaptureInputType.LocalSimulation && string.IsNullOrEmpty(_captureManager.ActiveSourceSummary))
            {
                TxtActiveCaptureSummary.Text = I18nService.T("capture.status_sim");
            }
            else
            {
                TxtActiveCaptureSummary.Text = _captureManager.ActiveSourceSummary;
            }
            // UpdateCaptureDialogLayout runs only after all capture captions and the summary text
            // have been set.
            UpdateCaptureDialogLayout();

            // LUMINANCE/OCR ELEMENTS
            LblVideoLevelsTitle.Text = I18nService.T("ocr.video_levels_title");
            ChkMaxGrayscale.Content = I18nService.T("ocr.use_max_grayscale");
            ChkInvertColors.Content = I18nService.T("ocr.invert_colors");
            ChkAutoThreshold.Content = I18nService.T("ocr.auto_threshold");
            ChkFieldAutoInvert.Content = I18nService.T("ocr.field_auto_invert");
            ChkProtocolRts.Content = I18nService.T("protocol.serial_rts");

            // These labels append ":" themselves, so the translated strings should be stored
            // without a trailing colon. A translation that already ends in one would show two.
            LblBlackLevel.Text = I18nService.T("ocr.black_level") + ":";
            LblWhiteLevel.Text = I18nService.T("ocr.white_level") + ":";
            LblPixelConn.Text = I18nService.T("ocr.pixel_connectivity") + ":";
            LblErode.Text = I18nService.T("ocr.erode_level") + ":";
            LblDilate.Text = I18nService.T("ocr.dilate_level") + ":";
            LblItalic.Text = I18nService.T("ocr.italic_correction") + ":";
            LblWarpedPreview.Text = I18nService.T("ocr.warped_preview");
            LblPreprocessedView.Text = I18nService.T("ocr.preprocessed_view");

            // DASHBOARD ELEMENTS
            LblDashboardTitle.Text = I18nService.T("nav.dashboard").ToUpperInvariant();
            BtnOpenWebOverlay.Content = I18nService.T("hardware.web_overlay_url") ?? "";
            LblGameClock.Text = I18nService.T("scoreboard.game_clock").ToUpperInvariant();
            // The shot clock and period labels append ": " with a trailing space, unlike the bare
            // ":" on the OCR level labels above.
            LblShotClock.Text = I18nService.T("scoreboard.shot_clock") + ": ";
            LblPeriod.Text = I18nService.T("scoreboard.period") + ": ";
            LblFieldsTitle.Text = I18nService.T("ocr.fields_title");
            BtnAddField.Content = I18nService.T("ocr.btn_add_field") ?? "";
            BtnEditField.Content = I18nService.T("ocr.btn_edit_field") ?? "";
            BtnDeleteField.Content = I18nService.T("ocr.btn_delete_field") ?? "";
            ColFieldName.Header = I18nService.T("ocr.col_field");
            ColFieldValue.Header = I18nService.T("ocr.col_value");
            if (ColFieldVmixName != null) ColFieldVmixName.Header = I18nService.T("ocr.col_vmix_field");
            ColFieldState.Header = I18nService.T("ocr.col_state");
            ColFieldBoxes.Header = I18nService.T("ocr.col_boxes");
            // LblDrawModePrompt gets its text here, before UpdateDrawModeUi runs at the end of the
            // OCR section.
            LblDrawModePrompt.Text = I18nService.T("ocr.lbl_draw_mode_prompt");

            // TEACH MODULE
            LblTeachTitle.Text = I18nService.T("ocr.teach_title");
            TxtTeachHelp.Text = I18nService.T("ocr.teach_help");
            BtnTeachDigits.Content = I18nService.T("ocr.teach_button");
            BtnClearTaughtDigits.Content = I18nService.T("ocr.teach_clear");
            // The taught-digits line is left to UpdateTaughtDigitsText, after the teach title,
            // help and buttons have their captions.
            UpdateTaughtDigitsText();

            BtnDrawAutomatic.Content = I18nService.T("ocr.btn_draw_automatic") ?? "";
            BtnDrawOneDigit.Content = I18nService.T("ocr.btn_draw_one_digit") ?? "";
            BtnDrawSymbol.Content = I18nService.T("ocr.btn_draw_symbol") ?? "";
            BtnResetSelectedAndRedraw.Content = I18nService.T("ocr.btn_reset_selected_box");
            BtnClearSelectedFieldBoxes.Content = I18nService.T("ocr.btn_clear_field_boxes") ?? "";

            // The profile panel label and auto-save status are null-guarded; the restore button
            // and the two check boxes after them are not.
            if (LblProfilePersistenceTitle != null) LblProfilePersistenceTitle.Text = I18nService.T("ocr.profile_persistence_title");
            if (TxtAutoSaveStatus != null) TxtAutoSaveStatus.Text = I18nService.T("ocr.auto_save_status");
            BtnRestoreDefaultFields.Content = I18nService.T("ocr.btn_restore_defaults") ?? "";
            ChkFieldDelimiters.Content = I18nService.T("ocr.recognize_delimiters");
            ChkFieldIgnoreEmpty.Content = I18nService.T("ocr.ignore_empty_values");

            // FIELD DIALOG
            LblFieldDialogTitle.Text = I18nService.T("ocr.field_dialog_title");
            LblFieldDialogName.Text = I18nService.T("ocr.field_name_label");
            // The vMix field label and its inline twin are null-guarded, while the name and format
            // labels around them are assigned unconditionally.
            if (LblFieldDialogVmixName != null) LblFieldDialogVmixName.Text = I18nService.T("ocr.vmix_field_label");
            LblFieldDialogFormat.Text = I18nService.T("ocr.value_format_label");
            LblFormatInline.Text = I18nService.T("ocr.lbl_format_inline");
            if (LblVmixFieldInline != null) LblVmixFieldInline.Text = I18nService.T("ocr.lbl_vmix_field_inline");

            BtnCancelFieldDialog.Content = I18nService.T("app.cancel");
            BtnConfirmFieldDialog.Content = I18nService.T("ocr.btn_confirm_field_dialog") ?? "";

            // TEMPLATE RADIOS
            RbFormatCustom.Content = I18nService.T("ocr.formats.Custom");
            // Each template radio reads an ocr.formats.* key that ends in the format's name, for
            // example ocr.formats.Time_MMSS for RbFormatMMSS.
            RbFormatMMSS.Content = I18nService.T("ocr.formats.Time_MMSS");
            RbFormatMMSS_SSD.Content = I18nService.T("ocr.formats.Time_MMSS_SSD");
            RbFormatHHMMSSD.Content = I18nService.T("ocr.formats.Time_HHMMSSD");
            RbFormatShotSS.Content = I18nService.T("ocr.formats.Shot_SS");
            RbFormatShotSSD.Content = I18nService.T("ocr.formats.Shot_SSD");
            RbFormatPeriod.Content = I18nService.T("ocr.formats.Period_OT");
            RbFormatPeriodCustom.Content = I18nService.T("ocr.formats.Period_Custom");
            RbFormatSymbols.Content = I18nService.T("ocr.formats.Symbols");

            // PopulateInlineFormats runs after the template radio captions are set. The grid
            // refresh and SyncSelectedFieldToInlineEditor follow it, so the inline editor is
            // synced against the list just populated.
            PopulateInlineFormats();

            // Refresh grid visual Name column
            GridOcrFields.Items.Refresh();
            SyncSelectedFieldToInlineEditor();

            // UpdateDrawModeUi runs after the draw buttons and the prompt have their captions from
            // this call.
            UpdateDrawModeUi();

            // Toggle Simulation Button
            BtnToggleSimClock.Content = I18nService.T("ocr.btn_toggle_sim_clock") ?? "";

            // Status Bar
            TxtStatusLeft.Text = I18nService.T("ocr.status_bar_left");

            // LICENSING ELEMENTS
            LblLicenseCardTitle.Text = I18nService.T("license.dialog_title");
            if (LblPurchaseCardTitle != null) LblPurchaseCardTitle.Text = I18nService.T("licensing.purchase_card_title");
            BtnSidePurchase.Content = I18nService.T("licensing.btn_buy");
            BtnSideAssociate.Content = I18nService.T("licensing.btn_enter_key");
            if (BtnSideManageWeb != null) BtnSideManageWeb.Content = I18nService.T("license.btn_manage_licenses");
            BtnLockRetry.Content = I18nService.T("licensing.btn_retry");
            BtnLockExit.Content = I18nService.T("licensing.btn_exit");
            // UpdateLicenseUi runs after the static licensing captions are in place.
            UpdateLicenseUi();

            // EXIT CONFIRM MODAL
            if (LblExitModalTitle != null) LblExitModalTitle.Text = I18nService.T("app.exit_confirm_title");
            if (LblExitModalDesc != null) LblExitModalDesc.Text = I18nService.T("app.exit_confirm_message");
            if (BtnCancelExitModal != null) BtnCancelExitModal.Content = I18nService.T("app.exit_cancel");
            if (BtnConfirmExitModal != null) BtnConfirmExitModal.Content = I18nService.T("app.exit_confirm");
        }
    }
}
