/*
 * View model for the QR scan page that supplies only its title, translated and shown in upper
 * case.
 */
using System;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.commands;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using com.alrilix.port;

namespace XTokenPortable
{
    public class CustomScanPageViewModel : ThemeTranslatedViewModel
    {
        public string Title { get => Translation.t("TITLE_SCAN_QR").ToUpper(); }
    }
}
