/*
 * Supplies a confirmation page with display text, three settable strings describing the item being
 * confirmed, and the theme helper; each label is looked up through Translation.t every time it is
 * read.
 */
using com.alrilix.tokenlib.config;
using System;

namespace XTokenPortable
{
    public class ConfirmPtaViewModel
    {
        public string PageTitle
        {
            get
            {
                // The translated title is upper-cased with the current culture's rules, so the
                // stored translation can keep its normal casing.
                return Translation.t("CONFIRM_PTA_PAGE_TITLE").ToUpper();
            }
        }

        /// <summary>
        /// Auto-properties raise no change notification, so callers should set them before a view
        /// reads them.
        /// </summary>
        public string PtaToken { get; set; }

        public string PtaComponent { get; set; }

        public string PtaIdenticon { get; set; }

        public string ApproveLabel
        {
            get
            {
                return Translation.t("CONFIRM_PTA_APPROVE");
            }
        }

        public string RejectLabel
        {
            get
            {
                return Translation.t("CONFIRM_PTA_REJECT");
            }
        }

        public string UserLabel
        {
            get
            {
                return Translation.t("CONFIRM_PTA_USER");
            }
        }

        public string IPLabel
        {
            get
            {
                return Translation.t("CONFIRM_PTA_IP");
            }
        }

        public string TimeLabel
        {
            get
            {
                return Translation.t("CONFIRM_PTA_TIME");
            }
        }

        public ThemeHelper Theme
        {
            get
            {
                // Calls ThemeHelper.getInstance() on every read instead of caching the result in a
                // field.
                return ThemeHelper.getInstance();
            }
        }
    }
}
