/*
 * Each static method passes one fixed web address to Process.Start. Any exception is caught and
 * discarded, so a failure to open gives the caller no result or error. Four methods point to pages
 * of the product site. The others point to two bots and two channels on chat services and to three
 * partner addresses.
 */
using System;
using System.Diagnostics;

namespace Ixnetix.Tools {
    public class ToolsLink {
        /*
     * LINKS INTERACTION
     * */

        public static void linkMyCellObveToPageSite() {
            String APPLY_LINK = "https://product.example/tlp";
            // The empty catch is the only error handling: nothing is logged or returned, and the
            // same pattern repeats in every method below.
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkMyCellSite() {
            String APPLY_LINK = "https://product.example/";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkMyCellLoginPageSite() {
            String APPLY_LINK = "https://product.example/login";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkMyCellDocumentAndInstruction() {
            String APPLY_LINK = "https://product.example/documents";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        /// <summary>
        /// In this method and the other bot methods, the address carries a start parameter set to 1
        /// in its query string.
        /// </summary>
        public static void linkMyCellTelegramBot() {
            String APPLY_LINK = "https://messenger.example/product_bot?start=1";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkMyCellMaxBot() {
            String APPLY_LINK = "https://chat.example/id0000000000_1_bot?start=1";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkMyCellMaxCanal() {
            String APPLY_LINK = "https://chat.example/id0000000000_biz";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkMyCellTelegramCanal() {
            String APPLY_LINK = "https://messenger.example/product";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        /// <summary>
        /// The last three methods target the partner's site, channel and bot instead of the
        /// product's.
        /// </summary>
        public static void linkObveToSite() {
            String APPLY_LINK = "https://partner.example/";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkObveToTelegramCanal() {
            String APPLY_LINK = "https://messenger.example/partner";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }

        public static void linkObveToTelegramBot() {
            String APPLY_LINK = "https://messenger.example/partner_bot?start=1";
            try {
                Process.Start(APPLY_LINK);
            } catch (Exception e) {
            }
        }
    }
}
