/*
 * Maps English interface text to Hebrew and chooses between the two at lookup time. A single
 * static flag decides whether T returns its argument unchanged or looks it up in a dictionary
 * keyed by the exact English string. Because the key is the whole English text, callers and this
 * table must agree character for character, including spacing, punctuation and the
 * single-character ellipsis.
 */
namespace EvsaLin;

/// <summary>
/// Hebrew translations for every visible label in the phone.
///
/// Untranslated keys fall back to English, which is why every lookup
/// goes through T() rather than indexing the dictionary directly.
/// </summary>
internal static class Translations
{
    /// <summary>
    /// A plain static bool, so it starts false and every lookup returns English until something
    /// sets it; switching it affects only strings looked up afterwards, and text already on screen
    /// keeps its language until it is fetched again.
    /// </summary>
    public static bool Hebrew;

    /// <summary>
    /// Takes the English string itself as the key, so a caller that formats first, for example
    /// passing "3 required check(s) failed.", misses the "{0} required check(s) failed." entry and
    /// gets English back; the template has to be translated first and formatted afterwards. Some
    /// entries, such as "DNS" and "STUN", map to the same text, so they read alike in either
    /// language.
    /// </summary>
    public static string T(string english)
    {
        // With the flag off the dictionary is never consulted, so English output depends only on
        // this check and on nothing in Map.
        if (!Hebrew) return english;
        // A missing key returns the input rather than throwing, while a null argument would throw
        // from TryGetValue. Map is a mutable dictionary behind a readonly field, so entries added
        // or replaced at runtime are seen by the next lookup.
        return Map.TryGetValue(english, out var he) ? he : english;
    }

    /// <summary>
    /// Built with the default string comparer, so lookups are ordinal and case-sensitive:
    /// "CONFERENCE" and "Conference", or "NO ANSWER" and "No answer", are separate keys. Keys with
    /// trailing or doubled spaces, such as "Ext ", "Negotiated codecs: " and "CALL  (not
    /// registered)", match only callers that pass the same spacing. The initializer uses the
    /// indexer, so a repeated key would not throw; the later entry would replace the earlier one.
    /// Several keys share a value, for example "Idle" and "Available". The Purpose strings from
    /// PortCheck.BuildTargets appear here as keys, so editing either side loses their translation.
    /// </summary>
    public static readonly Dictionary<string, string> Map = new()
    {
        // Tabs and panel headings
        ["Dialer"] = "חיוג",
        ["Recents"] = "שיחות",
        ["Lines"] = "קווים",
        ["MONITORED EXTENSIONS"] = "שלוחות במעקב",
        ["SPEED DIAL"] = "חיוגים מהירים",
        ["No lines configured"] = "לא הוגדרו קווים",
        ["No monitored extensions configured"] = "לא הוגדרו שלוחות במעקב",
        ["No speed dials configured"] = "לא הוגדרו חיוגים מהירים",
        ["Speed dial"] = "חיוג מהיר",

        // Connectivity
        ["CHECK PORTS AND FIREWALL"] = "בדיקת פורטים וחומת אש",
        ["Connection check"] = "בדיקת חיבור",
        ["Verifying the network path to GarreTix"] = "בודק את נתיב הרשת אל GarreTix",
        ["Checking…"] = "בודק…",
        ["CHECK AGAIN"] = "בדוק שוב",
        ["COPY REPORT FOR IT"] = "העתק דוח למחלקת IT",
        ["COPIED"] = "הועתק",
        ["CLOSE"] = "סגור",

        ["OPEN"] = "פתוח",
        ["BLOCKED"] = "חסום",
        ["NO ANSWER"] = "אין תגובה",
        ["DNS"] = "DNS",
        ["INFO"] = "מידע",

        ["Everything the phone needs is open."] = "כל מה שהטלפון צריך פתוח.",
        ["The phone cannot work on this network."] = "הטלפון לא יכול לעבוד ברשת הזאת.",
        ["{0} required check(s) failed."] = "{0} בדיקות חובה נכשלו.",
        ["{0} optional check(s) failed."] = "{0} בדיקות לא חיוניות נכשלו.",
        ["Turn SIP ALG off"] = "יש לכבות SIP ALG",
        ["SIP ALG rewrites SIP packets in the router and is the most common cause of one-way audio and calls that ring but cannot be answered. It must be off even when every port is open."] =
            "SIP ALG משכתב חבילות SIP בנתב, וזו הסיבה הנפוצה ביותר לשמע חד‑כיווני ולשיחות שמצלצלות אך לא ניתן לענות להן. חובה לכבות אותו גם כשכל הפורטים פתוחים.",

        ["SIP registration and calls"] = "רישום SIP ושיחות",
        ["Encrypted SIP"] = "SIP מוצפן",
        ["Fallback SIP port"] = "פורט SIP חלופי",
        ["Alternative PBX"] = "מרכזייה חלופית",
        ["NAT traversal"] = "מעבר NAT",
        ["NAT traversal (relay)"] = "מעבר NAT (ממסר)",
        ["Activation and configuration"] = "הפעלה והגדרות",
        ["Voice, inbound and outbound"] = "אודיו, נכנס ויוצא",

        // Desktop shortcut
        ["PUT A SHORTCUT ON THE DESKTOP"] = "צור קיצור דרך בשולחן העבודה",
        ["The shortcut is on your desktop."] = "קיצור הדרך נוצר בשולחן העבודה.",
        ["The shortcut could not be created."] = "לא ניתן היה ליצור את קיצור הדרך.",

        // Top bar captions (while you are on a call)
        ["Consulting…"] = "מתייעץ…",
        ["Conference"] = "ועידה",
        ["Conference failed"] = "הועידה נכשלה",
        ["Transferred"] = "הועבר",

        // Call controls
        ["CONFERENCE"] = "ועידה",
        ["CONFER."] = "ועידה",
        ["COMPLETE TRANSFER"] = "השלם העברה",
        ["Idle"] = "פנוי",
        ["Available"] = "פנוי",
        ["Unknown"] = "לא ידוע",
        ["Ringing"] = "מצלצל",
        ["Busy"] = "בשיחה",
        ["Tap to dial  •  during a call, tap to transfer"] = "לחיצה לחיוג  •  בזמן שיחה, לחיצה להעברה",
        ["Conference room is not configured"] = "לא הוגדר חדר ועידה",

        ["Audio"] = "שמע",
        ["Device"] = "מכשיר",
        ["GarreTix Softphone"] = "GarreTix Softphone",

        // Top bar
        ["Connected"] = "מחובר",
        ["Not connected"] = "לא מחובר",

        // Status strings
        ["No internet connection"] = "אין חיבור לאינטרנט",
        ["Registering…"] = "מתחבר…",
        ["Registration failed"] = "ההתחברות נכשלה",
        ["Retrying…"] = "מנסה שוב…",
        ["Unregistered"] = "לא רשום",
        ["Not activated"] = "לא מופעל",
        ["Account disabled"] = "החשבון מושבת",
        ["No SIP account"] = "אין חשבון SIP",
        ["SIP error"] = "שגיאת SIP",

        // Registration / call diagnostics
        ["Connecting…"] = "מתחבר…",
        ["Registered"] = "מחובר",
        ["Disabled"] = "מושבת",
        ["Do not disturb"] = "נא לא להפריע",

        // Retry / controls
        ["RETRY"] = "נסה שוב",
        ["Ext "] = "שלוחה ",
        ["Enter your 6-digit activation code"] = "הזן קוד הפעלה בן 6 ספרות",

        // Call screen
        ["CALL"] = "חייג",
        ["CALL  (not registered)"] = "חייג  (לא מחובר)",
        ["not registered"] = "לא מחובר",
        ["END CALL"] = "נתק",
        ["ANSWER"] = "ענה",
        ["REJECT"] = "דחה",
        ["MUTE"] = "השתק",
        ["UNMUTE"] = "בטל השתקה",
        ["HOLD"] = "המתנה",
        ["KEYPAD"] = "מקשים",
        ["TRANSFER"] = "העברה",
        ["LOUD"] = "הגברה",
        ["DO NOT DIST."] = "נא לא להפריע",
        ["INCOMING CALL"] = "שיחה נכנסת",
        ["CUSTOMER DETAILS"] = "פרטי הלקוח",
        ["UPDATE DETAILS"] = "עדכון פרטים",
        ["Known customer"] = "לקוח מוכר במערכת",
        ["Not in CallTrust"] = "לא קיים במערכת",
        ["Incoming call…"] = "שיחה נכנסת…",
        ["Calling…"] = "מחייג…",
        ["Ringing…"] = "מצלצל…",
        ["On hold"] = "בהמתנה",
        ["Muted"] = "מושתק",
        ["Call ended"] = "השיחה הסתיימה",
        ["Call failed"] = "השיחה נכשלה",
        ["Call not answered"] = "אין מענה",
        ["Call error"] = "שגיאה בשיחה",
        ["Rejected"] = "נדחתה",
        ["Line busy"] = "תפוס",
        ["Number not found"] = "המספר לא נמצא",
        ["Rejected by server"] = "נדחתה על ידי השרת",
        ["No answer"] = "אין מענה",
        ["Unavailable"] = "לא זמין",
        ["Declined"] = "נדחתה",
        ["Call volume"] = "עוצמת שיחה",
        ["TRANSFER CALL TO"] = "העבר את השיחה אל",
        ["BLIND"] = "עיוורת",
        ["ATTENDED"] = "מלווה",
        ["COMPLETE"] = "השלם",
        ["CANCEL"] = "ביטול",
        ["Transfer failed"] = "ההעברה נכשלה",
        ["Transfer completed"] = "ההעברה הושלמה",
        ["Consultation call failed"] = "שיחת ההתייעצות נכשלה",

        // Recents
        ["RECENT CALLS"] = "שיחות אחרונות",
        ["No calls yet"] = "אין שיחות עדיין",
        ["CLEAR LIST"] = "נקה רשימה",

        // Settings: audio
        ["SPEAKER"] = "רמקול",
        ["MICROPHONE"] = "מיקרופון",
        ["Output volume"] = "עוצמת יציאה",
        ["App volume (this app only)"] = "עוצמת האפליקציה (לא משפיע על המחשב)",
        ["Windows microphone level"] = "עוצמת המיקרופון ב-Windows",
        ["Input level"] = "עוצמת כניסה",
        ["TEST SPEAKER"] = "בדיקת רמקול",
        ["Speak now — the bar should react"] = "דבר עכשיו — הפס אמור לזוז",
        ["Windows Core Audio (WASAPI)"] = "Windows Core Audio (WASAPI)",
        ["Negotiated codecs: "] = "קודקים: ",
        ["provisioned on activation"] = "מוגדר בהפעלה",
        ["Audio settings are managed remotely by GarreTix"] = "הגדרות השמע מנוהלות מרחוק על ידי GarreTix",
        ["No microphone detected — connect one to make calls"] = "לא זוהה מיקרופון — יש לחבר מיקרופון כדי לבצע שיחות",

        // Settings: device and account
        ["Extension"] = "שלוחה",
        ["Display name"] = "שם תצוגה",
        ["SIP server"] = "שרת SIP",
        ["STUN"] = "STUN",
        ["not configured"] = "לא מוגדר",
        ["Config version"] = "גרסת תצורה",
        ["Device id"] = "מזהה מכשיר",
        ["SIP registration"] = "רישום SIP",
        ["App version"] = "גרסת אפליקציה",

        // Settings: updates
        ["Updates"] = "עדכונים",
        ["Updates not configured"] = "עדכונים לא הוגדרו",
        ["Not checked yet"] = "טרם נבדק",
        ["Managed by the App Store"] = "מנוהל דרך App Store",
        ["Checking for updates…"] = "בודק עדכונים…",
        ["Up to date"] = "מעודכנת",
        ["Downloading"] = "מוריד",
        ["Ready to install"] = "מוכנה להתקנה",
        ["Installing"] = "מתקין",
        ["Update failed"] = "העדכון נכשל",
        ["Cannot update automatically"] = "לא ניתן לעדכן אוטומטית",

        // Persistent call indicator while navigating other screens
        ["Call in progress — tap to return"] = "שיחה פעילה — לחיצה לחזרה",

        // Settings: diagnostics and sessions
        ["SHARE LOG"] = "שיתוף לוג",
        ["Language"] = "שפה",

        ["Yes"] = "כן",
        ["No"] = "לא",
        ["Microphone access is needed for calls."] = "נדרשת גישה למיקרופון כדי לבצע שיחות.",
        ["On"] = "פעיל",
        ["Off"] = "כבוי",
        ["REFRESH CONFIG"] = "רענן הגדרות",
        ["OPEN LOG FOLDER"] = "פתח תיקיית לוג",
        ["SIGN OUT  /  NEW ACTIVATION CODE"] = "התנתק  /  קוד הפעלה חדש",

        // Activation
        ["Activate your phone"] = "הפעלת הטלפון",
        ["Enter the 6-digit activation code you received from GarreTix"] = "הזן את קוד ההפעלה בן 6 הספרות שקיבלת מ-GarreTix",
        ["ACTIVATE"] = "הפעל",
        ["Secure activation  •  managed remotely by GarreTix"] = "הפעלה מאובטחת  •  מנוהל מרחוק על ידי GarreTix",
        ["Enter a valid 6-digit code."] = "הזן קוד תקין בן 6 ספרות.",
        ["Connecting securely to GarreTix…"] = "מתחבר באופן מאובטח ל-GarreTix…",
        ["Activation code not found."] = "קוד ההפעלה לא נמצא.",
        ["This activation code was already used."] = "קוד ההפעלה כבר נוצל.",
        ["This activation code has expired."] = "פג תוקפו של קוד ההפעלה.",
        ["Invalid activation request."] = "בקשת הפעלה לא תקינה.",
        ["Connection error — details are in the log."] = "שגיאת תקשורת — הפרטים בקובץ הלוג.",
        ["Stored configuration could not be opened. Activate again."] = "לא ניתן לפתוח את התצורה השמורה. יש להפעיל מחדש.",
        ["This device was signed out by GarreTix."] = "המכשיר נותק על ידי GarreTix.",

        // Settings: manual SIP
        ["MANUAL SIP"] = "הגדרות SIP",
        ["SIGN OUT"] = "התנתק",
        ["This device is no longer authorised. Enter a new activation code."] = "המכשיר אינו מורשה יותר. הזן קוד הפעלה חדש.",
        ["Manual SIP settings"] = "הגדרות SIP ידניות",
        ["These replace the settings received from GarreTix"] = "ההגדרות האלה מחליפות את מה שהתקבל מ-GarreTix",
        ["Username"] = "שם משתמש",
        ["Auth username"] = "שם משתמש לאימות",
        ["Password"] = "סיסמה",
        ["Server"] = "שרת",
        ["Port"] = "פורט",
        ["Transport"] = "פרוטוקול",
        ["SAVE & CONNECT"] = "שמור והתחבר",
        ["USE GARRETIX SETTINGS"] = "חזור להגדרות GarreTix",
        ["BACK"] = "חזרה",
        ["MANUAL SIP SETTINGS"] = "הגדרות SIP ידניות",
        ["Local SIP settings are in use"] = "בשימוש הגדרות SIP מקומיות",

        // Status banners and dialogs
        ["Could not connect. Enter a new activation code, or set the SIP details manually."] = "לא ניתן להתחבר. הזן קוד הפעלה חדש, או הגדר את פרטי ה-SIP ידנית.",
        ["Activate the phone first."] = "יש להפעיל את הטלפון קודם.",
        ["Remove the stored configuration and activate this phone again?"] = "למחוק את התצורה השמורה ולהפעיל את הטלפון מחדש?",
        ["Yes  —  try to connect again"] = "כן  —  לנסות להתחבר שוב",
        ["No   —  enter a new activation code"] = "לא  —  להזין קוד הפעלה חדש",
        ["The phone is not connected to GarreTix"] = "הטלפון אינו מחובר ל-GarreTix",
        ["Place the call anyway?"] = "לחייג בכל זאת?",
    };
}
