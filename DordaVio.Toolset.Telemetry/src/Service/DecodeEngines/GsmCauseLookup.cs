/*
 * Turns a location code and a reason code reported by a GSM modem into one readable English
 * sentence, and writes it to the diagnostics log at debug severity. LogCause is the only entry
 * point. It calls LookupCause, which switches on the location code and either builds a generic
 * sentence itself or hands the reason code to one of thirteen per-area lookup methods. Each of
 * those methods switches on the reason, falls back to "Reason = n" for any value it does not list,
 * and then prepends a fixed area prefix. No state is kept between calls, so calls need no order
 * and may repeat freely; the only shared value is the log source constant.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Encapsulate a decoding action for GSM release cause codes.
    /// </summary>
    static class GsmCauseLookup
    {
        /// <summary>
        /// Source label passed to Log.Add for every entry this class writes. Because it is a
        /// compile-time constant, every decoded cause, whatever its location, is logged under this
        /// one source name.
        /// </summary>
        const string s_source = @"GsmSerialModem";

        //
        //  log for a cause 
        //

        internal static void LogCause( int locationId, int reasonId )
		{
            // The complete sentence is built before logging, so Log.Add always receives a finished
            // string. LookupCause cannot return null, because every branch of its switch assigns
            // the text. Any pair of ints is accepted, including negative values and unlisted
            // locations, which produce the "Unknown GSM error" sentence rather than an exception.
            String text = LookupCause(locationId, reasonId);

            // Severity is always Debug. It does not depend on the cause, so "No error" and a
            // dropped call are logged at the same level. The caller gets nothing back, so the
            // decoded text reaches nothing but this log call.
            Log.Add(Severity.Debug, s_source, text);
        }

        //
        //  lookup a cause 
        //

        static String LookupCause(int locationId, int reasonId)
		{
            // Declared without a value on purpose. C# definite assignment then requires every
            // case, including default, to set text before the return, so a new case that forgets
            // to assign it fails to compile instead of returning null.
            String text;

            // Top-level dispatch on the location code, with three kinds of branch. Location 0
            // returns a fixed text and ignores the reason. Locations with their own lookup method
            // delegate to it, and that method adds its own prefix. The rest build "<area text>.
            // Reason = n" inline, with no per-reason decoding. Values with no case reach default:
            // 10, 19, 20, 23 to 31, 36 to 47, 52 to 126, 132 to 240, anything above 243 and every
            // negative number.
            switch (locationId)
            {                
                // Location 0 is the only branch that ignores reasonId, so (0, 0) and (0, 17) both
                // produce the bare text "No error", with no area prefix and no number.
                case 0:
                    {
                        text = @"No error";
                        break;
                    }
                case 1:
                    {
                        // Location 1 goes to the Layer 2 table, which decodes a single reason. For
                        // example, (1, 249) gives "Proprietary Layer 2 cause. No network response
                        // received, e.g. due to low signal quality", while (1, 5) gives
                        // "Proprietary Layer 2 cause. Reason = 5".
                        text = LookupProprietaryLayer2(reasonId);
                        break;
                    }
                case 2:
                    {
                        // Location 2 goes to the GSM radio resource table. For example, (2, 3)
                        // gives "GSM release cause for Layer 3 Radio Resource. Abnormal release,
                        // timer expired".
                        text = LookupGsmResource(reasonId);
                        break;
                    }
                case 3:
                    {
                        // Location 3 goes to the proprietary radio resource table, which decodes
                        // reasons 1 to 14. For example, (3, 8) gives "Proprietary release cause
                        // for Layer 3 Radio Resource. Loss of coverage".
                        text = LookupProprietaryResource(reasonId);
                        break;
                    }
                case 4:
                    {
                        // Location 4 goes to the GSM mobility management table. For example, (4,
                        // 22) gives "GSM release cause for Mobility Management or Session
                        // Management. Congestion".
                        text = LookupGsmMobMgmnt(reasonId);
                        break;
                    }
                case 5:
                    {
                        // Location 5 goes to the proprietary mobility management table. The same
                        // reason number means something else here than at location 3: 8 decodes to
                        // "No MM connection" here and to "Loss of coverage" there.
                        text = LookupProprietaryMobMgmnt(reasonId);
                        break;
                    }
                case 6:
                    {
                        // Locations 6 and 7 have no reason table, so the reason is printed only as
                        // a number. Formatting with the invariant culture keeps the digits and the
                        // minus sign the same whatever the thread culture, so (6, -3) always ends
                        // in "Reason = -3".
                        text = "GSM cause for Mobility Management via MMR-SAP. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 7:
                    {
                        // Odd/even pairing: at location 7, as at most paired locations, the
                        // proprietary text sits one above the GSM text of the same area.
                        text = "Proprietary cause for Mobility Management via MMR-SAP. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 8:
                    {
                        // Location 8 goes to the GSM call control table. For example, (8, 17)
                        // gives "GSM release cause for Layer 3 Call Control. User busy".
                        text = LookupGsmCallControl(reasonId);
                        break;
                    }
                case 9:
                    {
                        // Location 9 goes to the proprietary call control table. Its reasons are
                        // decoded independently of location 8, so (9, 17) and (8, 17) give
                        // unrelated sentences.
                        text = LookupProprietaryCallControl(reasonId);
                        break;
                    }               
                case 11:
                    {
                        // Location 11 goes to the advice of charge table. Location 10 has no case,
                        // so (10, n) reaches the default branch instead of any charging text.
                        text = LookupProprietaryCharging(reasonId);
                        break;
                    }
                case 12:
                    {
                        // Locations 12 to 17 form three pairs, for the SMS CP, RL and TL entities.
                        // The even code of each pair gives the GSM text and the odd code the
                        // proprietary text, and all six print the reason only as a number.
                        text = "GSM cause for SMS CP Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 13:
                    {
                        text = "Proprietary cause for SMS CP Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 14:
                    {
                        text = "GSM cause for SMS RL Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 15:
                    {
                        text = "Proprietary cause for SMS RL Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 16:
                    {
                        text = "GSM cause for SMS TL Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 17:
                    {
                        text = "Proprietary cause for SMS TL Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 18:
                    {
                        // Location 18 is also numeric-only. Locations 19 and 20 have no case and
                        // produce the unknown-error sentence.
                        text = "Proprietary cause for DSM Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }               
                case 21:
                    {
                        // Locations 21 and 22 are the only Supplementary Services locations whose
                        // reasons are decoded into words. Locations 32 to 35 and 128 to 131 print
                        // the reason as a bare number.
                        text = LookupGsmCallSupSerivces(reasonId);
                        break;
                    }
                case 22:
                    {
                        text = LookupProprietaryCallSupSerivces(reasonId);
                        break;
                    }               
                case 32:
                    {
                        // Locations 32 to 35 are all numeric-only. The text alone tells entity,
                        // manager and network causes apart, because no reason table is consulted
                        // for them.
                        text = "Proprietary cause for Supplementary Services Entity. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 33:
                    {
                        text = "Proprietary cause for Supplementary Services Manager. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 34:
                    {
                        text = "Network cause for Supplementary Services. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }      
                case 35:
                    {
                        text = "Supplimentary Services network errror. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }               
                case 48:
                    {
                        // Locations 48 to 50 print the reason as a number. Location 51, the
                        // proprietary session management code, is the only one in this group that
                        // is decoded.
                        text = "GSM cause for GPRS Mobility Management. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 49:
                    {
                        text = "Proprietary cause for GPRS Mobility Management. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 50:
                    {
                        text = "GSM cause for Session Management. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 51:
                    {
                        // Location 51 delegates to the session management table, which decodes
                        // reasons 3 to 7. For example, (51, 6) gives "Proprietary release cause
                        // for Session Management (SM). The MT PDP activation request is rejected
                        // because of address collision".
                        text = LookupProprietarySessionMgmnt(reasonId);
                        break;
                    }                
                case 127:
                    {
                        // Location 127 is a catch-all local cause and stays numeric. The next
                        // case, 128, starts the Supplementary Services problem group.
                        text = "Proprietary cause for protocol module or other local cause. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 128:
                    {
                        // Locations 128 to 131 share one sentence shape and differ only in the
                        // problem kind they name: general, invoke, result or error.
                        text = "Supplementary Services general problem. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 129:
                    {
                        text = "Supplementary Services invoke problem. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 130:
                    {
                        text = "Supplementary Services result problem. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 131:
                    {
                        text = "Supplementary Services error problem. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }                
                case 241:
                    {
                        // Location 241 goes to the GPRS API table. For example, (241, 9) gives
                        // "Proprietary release cause for GPRS API. GPRS service unavailable".
                        text = LookupProprietaryGprsApi(reasonId);
                        break;
                    }
                case 242:
                    {
                        // Location 242 sits between the two decoded locations 241 and 243 but has
                        // no table of its own.
                        text = "Proprietary cause for Link Management. Reason = " + reasonId.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 243:
                    {
                        // Location 243 goes to the PPP/IP-stack table, which decodes only 0, 1 and
                        // 255.
                        text = LookupProprietaryPPP(reasonId);
                        break;
                    }
                default:
                    {
                        // Reached for every location without a case. Both numbers are printed as
                        // they are and the reason is not decoded, since the same reason number
                        // means different things in different tables. For example, (10, 3) gives
                        // "Unknown GSM error: Location = 10, Reason = 3".
                        text = String.Format(CultureInfo.InvariantCulture, @"Unknown GSM error: Location = {0}, Reason = {1}", locationId, reasonId);
                        break;
                    }
            }

            // Single exit point: every branch ends in break, so control always reaches this return
            // with text assigned.
            return text;
        }

        /// <summary>
        /// Proprietary Layer 2 table, used for location 1. All the lookup methods below share one
        /// shape: the switch picks a detail text or falls back to "Reason = n", and then one fixed
        /// prefix is put in front. Here only reason 249 is decoded, and every other value,
        /// including 0, prints as a number.
        /// </summary>
        static String LookupProprietaryLayer2(int reason)
		{
            String text;

            switch (reason)
            {                
                case 249:
                    {
                        text = @"No network response received, e.g. due to low signal quality";
                        break;
                    }
                default:
                    {
                        // Fallback for every reason other than 249. Formatting with the invariant
                        // culture keeps the number identical on every machine.
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // The prefix is added once, after the switch, rather than in each case. Both decoded
            // and fallback texts therefore carry it, and a new case needs only its detail text.
            text = @"Proprietary Layer 2 cause. " + text;

            return text;
        }

        /// <summary>
        /// GSM radio resource table, used for location 2. It decodes reasons 0 to 5, 8 to 10, 65,
        /// 95 to 98, 100, 101 and 111. Reasons 6, 7 and 99 and everything else fall back to the
        /// number.
        /// </summary>
        static String LookupGsmResource(int reason)
		{
            String text;

            switch (reason)
            {                
                case 0:
                    {
                        // Reason 0 still receives the area prefix, so (2, 0) logs "GSM release
                        // cause for Layer 3 Radio Resource. Normal event". This differs from
                        // location 0, whose "No error" carries no prefix.
                        text = @"Normal event";
                        break;
                    }
                case 1:
                    {
                        text = @"Abnormal release, unspecified";
                        break;
                    }
                case 2:
                    {
                        text = "Abnormal release, channel unacceptable";
                        break;
                    }
                case 3:
                    {
                        text = @"Abnormal release, timer expired";
                        break;
                    }
                case 4:
                    {
                        text = @"Abnormal release, no activity on the radio path";
                        break;
                    }
                case 5:
                    {
                        text = @"Pre-emptive release";
                        break;
                    }
                case 8:
                    {
                        text = @"Handover impossible, timing advance out of range";
                        break;
                    }
                case 9:
                    {
                        text = @"Channel mode unacceptable";
                        break;
                    }
                case 10:
                    {
                        text = @"Frequency not implemented";
                        break;
                    }
                case 65:
                    {
                        text = @"Call already cleared";
                        break;
                    }
                case 95:
                    {
                        text = @"Semantically incorrect message";
                        break;
                    }
                case 96:
                    {
                        text = @"Invalid mandatory information";
                        break;
                    }
                case 97:
                    {
                        text = @"Message type non-existent or not implemented";
                        break;
                    }
                case 98:
                    {
                        text = @"Message type not compatible with protocol state";
                        break;
                    }
                case 100:
                    {
                        text = @"Conditional information element error";
                        break;
                    }
                case 101:
                    {
                        text = @"No cell allocation available";
                        break;
                    }
                case 111:
                    {
                        text = @"Protocol error unspecified";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (2, 6) gives "GSM release cause for Layer 3 Radio
                        // Resource. Reason = 6".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Same prefix step as in every other table. Here it names the Layer 3 radio resource
            // area.
            text = @"GSM release cause for Layer 3 Radio Resource. " + text;

            return text;
        }

        /// <summary>
        /// Proprietary radio resource table, used for location 3. Reasons 1 to 14 form an unbroken
        /// run and are all decoded. Reason 0, reasons above 14 and negative values print as
        /// numbers.
        /// </summary>
        static String LookupProprietaryResource(int reason)
		{
            String text;

            switch (reason)
            {                
                case 1:
                    {
                        text = "Racchs not answered";
                        break;
                    }
                case 2:
                    {
                        text = "Racchs rejected";
                        break;
                    }
                case 3:
                    {
                        text = "Access class of the SIM is barred by the network provider";
                        break;
                    }
                case 4:
                    {
                        text = "SABM failure";
                        break;
                    }
                case 5:
                    {
                        text = "Radio link counter expiry or PerformAbnormalRelease";
                        break;
                    }
                case 6:
                    {
                        text = "Confirm ABORT of the MM";
                        break;
                    }
                case 7:
                    {
                        text = "Respond to DEACT REQ";
                        break;
                    }
                case 8:
                    {
                        text = "Loss of coverage";
                        break;
                    }
                case 9:
                    {
                        text = "Reestablishment not possible";
                        break;
                    }
                case 10:
                    {
                        text = "T3122 still running";
                        break;
                    }
                case 11:
                    {
                        text = "Cell selection in progress";
                        break;
                    }
                case 12:
                    {
                        text = "Responding to paging";
                        break;
                    }
                case 13:
                    {
                        text = "Location area code has changed";
                        break;
                    }
                case 14:
                    {
                        text = "Circuit switched unavailable";
                        break;
                    }                              
                default:
                    {
                        // Fallback. For example, (3, 0) gives "Proprietary release cause for Layer
                        // 3 Radio Resource. Reason = 0", because this table has no text for 0.
                        text = @"Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step. Its wording differs from the location 2 prefix only in "Proprietary"
            // versus "GSM", so that word is what tells the two sources apart in the log.
            text = @"Proprietary release cause for Layer 3 Radio Resource. " + text;

            return text;
        }

        /// <summary>
        /// GSM mobility management table, used for location 4. The decoded reasons are 2 to 14
        /// except 1, plus 16, 17, 22, 32 to 34, 36, 38, 95 to 101 and 111. Reasons 0, 1, 15, 18 to
        /// 21, 23 to 31, 35, 37, 39 to 94 and 102 to 110 fall back to the number.
        /// </summary>
        static String LookupGsmMobMgmnt(int reason)
		{
            String text;

            switch (reason)
            {                
                case 2:
                    {
                        text = "IMSI unknown in HLR";
                        break;
                    }
                case 3:
                    {
                        text = "Illegal MS";
                        break;
                    }
                case 4:
                    {
                        text = "IMSI unknown in VLR";
                        break;
                    }
                case 5:
                    {
                        text = "IMEI not accepted";
                        break;
                    }
                case 6:
                    {
                        text = "Illegal ME";
                        break;
                    }
                case 11:
                    {
                        text = "PLMN not allowed";
                        break;
                    }
                case 12:
                    {
                        text = "Location Area not allowed";
                        break;
                    }
                case 13:
                    {
                        text = "Roaming not allowed in this location area";
                        break;
                    }
                case 17:
                    {
                        text = "Network failure";
                        break;
                    }
                case 22:
                    {
                        text = "Congestion";
                        break;
                    }
                case 32:
                    {
                        text = "Service option not supported";
                        break;
                    }
                case 33:
                    {
                        text = "Requested service option not subscribed";
                        break;
                    }
                case 34:
                    {
                        text = "Service option temporarily out of order";
                        break;
                    }
                case 36:
                    {
                        text = "Regular PDP context deactivation";
                        break;
                    }
                case 38:
                    {
                        text = "Call cannot be identified";
                        break;
                    }
                case 95:
                    {
                        text = "Semantically incorrect message";
                        break;
                    }
                case 96:
                    {
                        text = "Invalid mandatory information";
                        break;
                    }
                case 97:
                    {
                        text = "Message type non-existent or not implemented";
                        break;
                    }
                case 98:
                    {
                        text = "Message not compatible with protocol state";
                        break;
                    }
                case 99:
                    {
                        text = "Information element non-existent or not implemented";
                        break;
                    }
                case 100:
                    {
                        text = "Conditional information element error";
                        break;
                    }
                case 101:
                    {
                        text = "Messages not compatible with protocol state";
                        break;
                    }
                case 111:
                    {
                        text = "Protocol error, unspecified";
                        break;
                    }
                // Labels 7 to 10, 14 and 16 come after 111. A C# switch matches by value, not by
                // position, so this order changes nothing. The compiler rejects duplicate labels,
                // so a new case cannot silently reuse one of these values.
                case 7:
                    {
                        text = "GPRS services not allowed";
                        break;
                    }
                case 8:
                    {
                        text = "GPRS services not allowed in combination with non - GPRS services";
                        break;
                    }
                case 9:
                    {
                        text = "MS identity cannot be identified by the network";
                        break;
                    }
                case 10:
                    {
                        text = "Implicitly detached";
                        break;
                    }
                case 14:
                    {
                        text = "GPRS services not allowed in current PLMN";
                        break;
                    }
                case 16:
                    {
                        text = "MSC temporarily unreachable";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (4, 15) gives "GSM release cause for Mobility
                        // Management or Session Management. Reason = 15".
                        text = @"Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // The prefix names both Mobility Management and Session Management. Within this class,
            // this method is reached only through location 4.
            text = @"GSM release cause for Mobility Management or Session Management. " + text;

            return text;
        }

        /// <summary>
        /// Proprietary mobility management table, used for location 5. It decodes 1, 8, 9, 11 and
        /// 17 to 25. Gaps such as 2 to 7, 10 and 12 to 16 print as numbers, so (5, 10) ends in
        /// "Reason = 10".
        /// </summary>
        static String LookupProprietaryMobMgmnt(int reason)
		{
            String text;

            switch (reason)
            {              
                case 1:
                    {
                        text = "No SIM available";
                        break;
                    }
                case 8:
                    {
                        text = "No MM connection";
                        break;
                    }
                case 9:
                    {
                        text = "Authentification failure";
                        break;
                    }
                case 11:
                    {
                        text = "MM performs detach";
                        break;
                    }
                case 17:
                    {
                        text = "Registration failed and will be re-attempted in a short term";
                        break;
                    }
                case 18:
                    {
                        text = "CM connection establishment failed";
                        break;
                    }
                case 19:
                    {
                        text = "Registration failed and will be re-attempted in a long term";
                        break;
                    }
                case 20:
                    {
                        text = "RR connection is released";
                        break;
                    }
                case 21:
                    {
                        text = "MS tries to register";
                        break;
                    }
                case 22:
                    {
                        text = "SPLMN is unavailable";
                        break;
                    }
                case 23:
                    {
                        text = "An MTC is in progress";
                        break;
                    }
                case 24:
                    {
                        text = "A PLMN scan is in progress";
                        break;
                    }
                case 25:
                    {
                        text = "The MM is detached, the MS is in MS class C GPRS only";
                        break;
                    }
                default:
                    {
                        text = @"Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 5 texts.
            text = "Proprietary release cause for Layer 3 Mobility Management. " + text;

            return text;
        }


        /// <summary>
        /// GSM call control table, used for location 8, and the largest table here. Reasons between
        /// 0 and 127 are decoded only where a case exists, for example 16 and 17 but not 20, and
        /// anything above 127 falls back.
        /// </summary>
        static String LookupGsmCallControl(int reason)
		{
            String text;

            switch (reason)
            {
                // Reason 0 is decoded to "No error" but still receives the call control prefix.
                // (8, 0) therefore differs from the prefix-free output of location 0.
                case 0:
                    {
                        text = "No error";
                        break;
                    }

                case 1:
                    {
                        text = "Unassigned (unallocated) number";
                        break;
                    }

                case 2:
                    {
                        text = "Service unavailable";
                        break;
                    }
                case 3:
                    {
                        text = "No route to destination";
                        break;
                    }
                case 6:
                    {
                        text = "Channel unacceptable";
                        break;
                    }
                case 8:
                    {
                        text = "Operator determined barring";
                        break;
                    }
                case 9:
                    {
                        text = "FDN mismatch";
                        break;
                    }
                case 16:
                    {
                        text = "Normal call clearing";
                        break;
                    }
                case 17:
                    {
                        text = "User busy";
                        break;
                    }
                case 18:
                    {
                        text = "No user responding";
                        break;
                    }
                case 19:
                    {
                        text = "User alerting, no answer";
                        break;
                    }
                case 21:
                    {
                        text = "Call rejected";
                        break;
                    }
                case 22:
                    {
                        text = "Number changed";
                        break;
                    }
                case 25:
                    {
                        text = "Pre-emption";
                        break;
                    }
                case 26:
                    {
                        text = "Non-selected user clearing";
                        break;
                    }
                case 27:
                    {
                        text = "Destination out of order";
                        break;
                    }
                case 28:
                    {
                        text = "Invalid number format (incomplete number)";
                        break;
                    }
                case 29:
                    {
                        text = "Facility rejected";
                        break;
                    }
                case 30:
                    {
                        text = "Response to STATUS ENQUIRY";
                        break;
                    }
                case 31:
                    {
                        text = "Normal, unspecified";
                        break;
                    }
                case 34:
                    {
                        text = "No circuit/channel available";
                        break;
                    }
                case 38:
                    {
                        text = "Network out of order";
                        break;
                    }
                case 41:
                    {
                        text = "Temporary failure";
                        break;
                    }
                case 42:
                    {
                        text = "Switching equipment congestion";
                        break;
                    }
                case 43:
                    {
                        text = "Access information discarded";
                        break;
                    }
                case 44:
                    {
                        text = "Requested circuit/channel unavailable";
                        break;
                    }
                case 47:
                    {
                        text = "Resource unavailable, unspecified";
                        break;
                    }
                case 49:
                    {
                        text = "Quality of service unavailable";
                        break;
                    }
                case 50:
                    {
                        text = "Requested facility not subscribed";
                        break;
                    }
                case 55:
                    {
                        text = "Incoming calls barred within the CUG";
                        break;
                    }
                case 57:
                    {
                        text = "Bearer capability not authorized";
                        break;
                    }
                case 58:
                    {
                        text = "Bearer capability not presently available";
                        break;
                    }
                case 63:
                    {
                        text = "Service or option unavailable, unspecified";
                        break;
                    }
                case 65:
                    {
                        text = "Bearer service not implemented";
                        break;
                    }
                case 68:
                    {
                        text = "ACM equal or greater than ACMmax";
                        break;
                    }
                case 69:
                    {
                        text = "Requested facility not implemented";
                        break;
                    }
                case 70:
                    {
                        text = "Only restricted digital information bearer capability is available";
                        break;
                    }
                case 79:
                    {
                        text = "Service or option not implemented, unspecified";
                        break;
                    }
                case 81:
                    {
                        text = "Invalid transaction identifier value";
                        break;
                    }
                case 87:
                    {
                        text = "User not member of CUG";
                        break;
                    }
                case 88:
                    {
                        text = "Incompatible destination";
                        break;
                    }
                case 91:
                    {
                        text = "Invalid transit network selection";
                        break;
                    }
                case 95:
                    {
                        text = "Semantically incorrect message";
                        break;
                    }
                case 96:
                    {
                        text = "Invalid mandatory information";
                        break;
                    }
                case 97:
                    {
                        text = "Message type non-existant or not implemented";
                        break;
                    }
                case 98:
                    {
                        text = "Message type not compatible with protocol state";
                        break;
                    }
                case 99:
                    {
                        text = "Information element non-existent or not implemented";
                        break;
                    }
                case 100:
                    {
                        text = "Conditional information element error";
                        break;
                    }
                case 101:
                    {
                        text = "Message not compatible with protocol";
                        break;
                    }
                case 102:
                    {
                        text = "Recovery on timer expiry";
                        break;
                    }
                case 111:
                    {
                        text = "Protocol error, unspecified";
                        break;
                    }
                case 127:
                    {
                        text = "Interworking, unspecified";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (8, 4) gives "GSM release cause for Layer 3 Call
                        // Control. Reason = 4".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 8 texts.
            text = @"GSM release cause for Layer 3 Call Control. " + text ;

            return text;
        }

        /// <summary>
        /// Proprietary call control table, used for location 9. It decodes 1 to 8, 10 to 17 and
        /// 300. Reason 9, reasons 18 to 299 and anything above 300 fall back to the number.
        /// </summary>
        static String LookupProprietaryCallControl(int reason)
		{
            String text;

            switch (reason)
            {
                case 1:
                    {
                        text = "Call dropped";
                        break;
                    }
                case 2:
                    {
                        text = "Service unavailable";
                        break;
                    }
                case 3:
                    {
                        text = "Hold procedure unavailable";
                        break;
                    }
                case 4:
                    {
                        text = "Temporary no service, previous procedure not yet finished";
                        break;
                    }
                case 5:
                    {
                        text = "No speech service available";
                        break;
                    }
                case 6:
                    {
                        text = "Call reestablishment procedure active";
                        break;
                    }
                case 7:
                    {
                        text = "Mobile received a release (complete) message during a modify procedure (modify reject)";
                        break;
                    }
                case 8:
                    {
                        text = "Call clearing, because loss of radio connection, if no reestablishment is allowed (call not active)";
                        break;
                    }
                case 10:
                    {
                        text = "Number not included in FDN list";
                        break;
                    }
                case 11:
                    {
                        text = "Zero length called Party number";
                        break;
                    }
                case 12:
                    {
                        text = "No more Call Control transactions available";
                        break;
                    }
                case 13:
                    {
                        text = "Outgoing calls barred";
                        break;
                    }
                case 14:
                    {
                        text = "Number is blacklisted in auto-call retry list";
                        break;
                    }
                case 15:
                    {
                        text = "Auto-call number is not in list and list is full";
                        break;
                    }
                case 16:
                    {
                        text = "Auto-call redial before minimum time elapsed";
                        break;
                    }
                case 17:
                    {
                        text = "Requesting entity is not in control of Call Control";
                        break;
                    }
                // A lone value far beyond the 1 to 17 run. An int switch handles sparse labels
                // directly, so no range check or lookup array is needed, and 18 to 299 simply
                // reach default.
                case 300:
                    {
                        text = "Called party barred incoming call";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (9, 9) gives "Proprietary release cause for Layer
                        // 3 Call Control. Reason = 9".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 9 texts.
            text = @"Proprietary release cause for Layer 3 Call Control. " + text ;

            return text;
        }


        /// <summary>
        /// Advice of charge table, used for location 11. Only reasons 1 to 5 are decoded, and 0 and
        /// everything above 5 print as numbers.
        /// </summary>
        static String LookupProprietaryCharging(int reason)
		{
            String text;

            switch (reason)
            {
                case 1:
                    {
                        text = "SIM data unavailable";
                        break;
                    }
                case 2:
                    {
                        text = "SIM does not support AOC";
                        break;
                    }
                case 3:
                    {
                        text = "SIM data access error";
                        break;
                    }
                case 4:
                    {
                        text = "ACM limit almost reached ACM range overflow";
                        break;
                    }
                case 5:
                    {
                        text = "ACM range overflow";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (11, 0) gives "Proprietary release cause for
                        // Layer 3 Advice of Charge. Reason = 0".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 11 texts.
            text = @"Proprietary release cause for Layer 3 Advice of Charge. " + text ;

            return text;
        }

        /// <summary>
        /// Supplementary Services table for calls, used for location 21. It has two separate
        /// blocks: sparse values from 0 to 127, and the run 300 to 318. Reasons between 128 and
        /// 299, and above 318, fall back to the number.
        /// </summary>
        static String LookupGsmCallSupSerivces(int reason)
		{
            String text;

            switch (reason)
            {
                case 0:
                    {
                        // Reason 0 is decoded as a no-error text, unlike location 22, where reason
                        // 0 describes a failure.
                        text = "No error (default)";
                        break;
                    }
                case 1:
                    {
                        text = "Unknown subscriber";
                        break;
                    }
                case 9:
                    {
                        text = "Illegal subscriber";
                        break;
                    }
                case 10:
                    {
                        text = "Bearer service not provisioned";
                        break;
                    }
                case 11:
                    {
                        text = "Teleservice not provisioned";
                        break;
                    }
                case 12:
                    {
                        text = "Illegal equipment";
                        break;
                    }
                case 13:
                    {
                        text = "Call barred";
                        break;
                    }
                case 15:
                    {
                        text = "CUG reject";
                        break;
                    }
                case 16:
                    {
                        text = "Illegal Supplementary Services operation";
                        break;
                    }
                case 17:
                    {
                        text = "Supplementary Services error status";
                        break;
                    }
                case 18:
                    {
                        text = "Supplementary Services unavailable";
                        break;
                    }
                case 19:
                    {
                        text = "Supplementary Services subscription violation";
                        break;
                    }
                case 20:
                    {
                        text = "Supplementary Services incompatibility";
                        break;
                    }
                case 21:
                    {
                        text = "Facility not supported";
                        break;
                    }
                case 27:
                    {
                        text = "Absent subscriber";
                        break;
                    }
                case 29:
                    {
                        text = "Short term denial";
                        break;
                    }
                case 30:
                    {
                        text = "Long term denial";
                        break;
                    }
                case 34:
                    {
                        text = "System gailure";
                        break;
                    }
                case 35:
                    {
                        text = "Data missing";
                        break;
                    }
                case 36:
                    {
                        text = "Unexpected data value";
                        break;
                    }
                case 37:
                    {
                        text = "PW registration failure";
                        break;
                    }
                case 38:
                    {
                        text = "Negative PW check";
                        break;
                    }
                case 43:
                    {
                        text = "Number of PW attempts violation";
                        break;
                    }
                case 71:
                    {
                        text = "Unknown alphabet";
                        break;
                    }
                case 72:
                    {
                        text = "USSD busy";
                        break;
                    }
                case 126:
                    {
                        text = "Max numbers Of MPTY calls exceeded";
                        break;
                    }
                case 127:
                    {
                        text = "Resources unavailable";
                        break;
                    }
                case 300:
                    {
                        text = "Unrecognized component";
                        break;
                    }
                case 301:
                    {
                        text = "Mistyped component";
                        break;
                    }
                case 302:
                    {
                        text = "Badly structured component";
                        break;
                    }
                case 303:
                    {
                        text = "Duplicate invoke ID";
                        break;
                    }
                case 304:
                    {
                        text = "Unrecognized operation";
                        break;
                    }
                case 305:
                    {
                        text = "Mistyped parameter";
                        break;
                    }
                case 306:
                    {
                        text = "Resource limitation";
                        break;
                    }
                case 307:
                    {
                        text = "Initiating release";
                        break;
                    }
                case 308:
                    {
                        text = "Unrecognized linked ID";
                        break;
                    }
                case 309:
                    {
                        text = "Linked response unexpected";
                        break;
                    }
                case 310:
                    {
                        text = "Unexpected linked operation";
                        break;
                    }
                case 311:
                    {
                        text = "Unrecognize invoke ID";
                        break;
                    }
                case 312:
                    {
                        text = "Return result unexpected";
                        break;
                    }
                case 313:
                    {
                        // Reasons 305, 313 and 318 all describe a mistyped parameter. Here 313 and
                        // 318 embed their own number in the detail, so their log lines end in
                        // "Mistyped parameter. Reason = 313" and "Mistyped parameter. Reason =
                        // 318", while 305 ends in plain "Mistyped parameter".
                        text = "Mistyped parameter. Reason = 313";
                        break;
                    }
                case 314:
                    {
                        text = "Unrecognized invoke ID";
                        break;
                    }
                case 315:
                    {
                        text = "Return error unexpected";
                        break;
                    }
                case 316:
                    {
                        text = "Unrecognized error";
                        break;
                    }
                case 317:
                    {
                        text = "Unexpected error";
                        break;
                    }
                case 318:
                    {
                        text = "Mistyped parameter. Reason = 318";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (21, 200) ends in "Reason = 200", because the gap
                        // between 127 and 300 has no cases.
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 21 texts.
            text = @"GSM release cause for Supplmentary Services for calls. " + text;

            return text;
        }

        /// <summary>
        /// Proprietary call-related Supplementary Services table, used for location 22. It decodes
        /// 0 to 5, 25 to 40, 81, 95 to 101 and 111. Reasons 6 to 24, 41 to 80 and the other gaps
        /// print as numbers.
        /// </summary>
        static String LookupProprietaryCallSupSerivces(int reason)
		{
            String text;

            switch (reason)
            {
                case 0:
                    {
                        // Reason 0 here is a failure text, so (22, 0) reports a failed procedure,
                        // while (21, 0) reports no error.
                        text = "ECT procedure failed(timer expired)";
                        break;
                    }
                case 1:
                    {
                        text = "Call has been cleared without receiving an answer to ECT request";
                        break;
                    }
                case 2:
                    {
                        text = "Initial conditions not fulfilled (one active, one held call)";
                        break;
                    }
                case 3:
                    {
                        // The escaped quotes put literal quotation marks into the logged text,
                        // giving: Received "return error".
                        text = "Received \"return error\"";
                        break;
                    }
                case 4:
                    {
                        text = "Call has been cleared without receiving an answer to CCBS request";
                        break;
                    }
                case 5:
                    {
                        text = "Initial conditions for CCBS not fulfilled(Idle CRSS)";
                        break;
                    }
                case 25:
                    {
                        text = "LLC or SNDCP failure";
                        break;
                    }
                case 26:
                    {
                        text = "Insufficient resources";
                        break;
                    }
                case 27:
                    {
                        text = "Unknown or missing access point name";
                        break;
                    }
                case 28:
                    {
                        text = "Unknown PDP address or PDP type";
                        break;
                    }
                case 29:
                    {
                        text = "User authentification failed";
                        break;
                    }
                case 30:
                    {
                        text = "Activation rejected by GGSN";
                        break;
                    }
                case 31:
                    {
                        text = "Activation rejected, unspecified";
                        break;
                    }
                case 32:
                    {
                        text = "Service option not supported";
                        break;
                    }
                case 33:
                    {
                        text = "Requested service option not subscribed";
                        break;
                    }
                case 34:
                    {
                        text = "Service option temporarily out of order";
                        break;
                    }
                case 35:
                    {
                        text = "NSAPI already used";
                        break;
                    }
                case 36:
                    {
                        text = "Regular PDP context deactivation";
                        break;
                    }
                case 37:
                    {
                        text = "QoS not accepted";
                        break;
                    }
                case 38:
                    {
                        text = "Network failure";
                        break;
                    }
                case 39:
                    {
                        text = "Reactivation requested";
                        break;
                    }
                case 40:
                    {
                        text = "Feature not supported";
                        break;
                    }
                case 81:
                    {
                        text = "Invalid transaction identifier value";
                        break;
                    }
                case 95:
                    {
                        text = "Semantically incorrect message";
                        break;
                    }
                case 96:
                    {
                        text = "Invalid mandatory information";
                        break;
                    }
                case 97:
                    {
                        text = "Message type non-existent or not implemented";
                        break;
                    }
                case 98:
                    {
                        text = "Message type not comaptible with protocol state";
                        break;
                    }
                case 99:
                    {
                        text = "Information element non-existent or not implemented";
                        break;
                    }
                case 100:
                    {
                        text = "Conditional information element error";
                        break;
                    }
                case 101:
                    {
                        text = "Message not compatible with protocol";
                        break;
                    }
                case 111:
                    {
                        text = "Protocol error, unspecified";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (22, 10) gives the CRSS prefix followed by
                        // "Reason = 10".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 22 texts. This is the longest prefix in the class.
            text = @"Proprietary release cause for Call-related Supplementary Services (CRSS) for calls. " + text;

            return text;
        }

        /// <summary>
        /// Proprietary session management table, used for location 51. Only reasons 3 to 7 are
        /// decoded, and 0 to 2 and everything above 7 fall back.
        /// </summary>
        static String LookupProprietarySessionMgmnt(int reason)
		{
            String text;

            switch (reason)
            {
                case 3:
                    {
                        // The count of five requests is part of the fixed text. It is not computed
                        // from any counter or input.
                        text = "No reply to 5 requests sent to activate PDP context";
                        break;
                    }
                case 4:
                    {
                        text = "MT PDP context deactivated because another context activated";
                        break;
                    }
                case 5:
                    {
                        text = "The MT PDP activation request is rejected because of insufficient resources";
                        break;
                    }
                case 6:
                    {
                        text = "The MT PDP activation request is rejected because of address collision";
                        break;
                    }
                case 7:
                    {
                        text = "The MT PDP context request timed out due to insufficient resources.";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (51, 1) gives "Proprietary release cause for
                        // Session Management (SM). Reason = 1".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 51 texts.
            text = @"Proprietary release cause for Session Management (SM). " + text;

            return text;
        }

        /// <summary>
        /// GPRS API table, used for location 241. It decodes 0 to 5, 9 and 255, and reasons 6 to 8,
        /// 10 to 254 and values above 255 print as numbers.
        /// </summary>
        static String LookupProprietaryGprsApi(int reason)
		{
            String text;

            switch (reason)
            {              
                case 0:
                    {
                        // Reason 0 is a normal deactivation rather than an error, and it still
                        // receives the GPRS API prefix.
                        text = "Regular deactivation of the call";
                        break;
                    }
                case 1:
                    {
                        text = "Action temporarily not allowed";
                        break;
                    }
                case 2:
                    {
                        text = "Wrong connection type";
                        break;
                    }
                case 3:
                    {
                        text = "Specified data service profile invalid";
                        break;
                    }
                case 4:
                    {
                        text = "PDP type or address is unknown";
                        break;
                    }              
                case 5:
                    {
                        text = "FDN Check was not successful; GPRS Attach and PDP Context Activation blocked";
                        break;
                    }
                case 9:
                    {
                        text = "GPRS service unavailable";
                        break;
                    }
                case 255:
                    {
                        // 255 has its own case, so it prints the word "Undefined" rather than
                        // "Reason = 255". Other values that have no case still show their number.
                        text = "Undefined";
                        break;
                    }
                default:
                    {
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the location 241 texts.
            text = @"Proprietary release cause for GPRS API. " + text ;

            return text;
        }

        /// <summary>
        /// PPP/IP-stack table, used for location 243 and the smallest table with more than one
        /// entry. Only 0, 1 and 255 are decoded.
        /// </summary>
        static String LookupProprietaryPPP(int reason)
		{
            String text;

            switch (reason)
            {              
                case 0:
                    {
                        text = "Regular call deactivation";
                        break;
                    }
                case 1:
                    {
                        text = "LCP stopped";
                        break;
                    }
                case 255:
                    {
                        // As in the GPRS API table, 255 is decoded as "Undefined", so (243, 255)
                        // gives "Proprietary release cause for PPP/IP-stack. Undefined".
                        text = "Undefined";
                        break;
                    }
                default:
                    {
                        // Fallback. For example, (243, 2) gives "Proprietary release cause for
                        // PPP/IP-stack. Reason = 2".
                        text = "Reason = " + reason.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
            }

            // Prefix step for the last table. Like every other lookup method, this one returns a
            // non-null string for any int input.
            text = @"Proprietary release cause for PPP/IP-stack. " + text ;

            return text;
        }
    }
}
