/*
 * Translates guild interface strings by looking up Korean source text in a fixed catalog and
 * picking the array slot for the requested locale, then optionally formatting it with arguments. T
 * and ForLocale both go through Template, which handles null and unknown keys before any
 * formatting happens. LocalizeLabels walks a UI hierarchy, decides which Text components count as
 * fixed captions, and records each one's Korean key in a weakly keyed table; later passes
 * translate from that record, so the first pass must run before anything replaces the Korean text.
 * Decorated result titles have their diamonds removed before lookup and put back afterwards, and
 * then FitTitleDecorations resizes their star ornaments. Week and DisplayUnits turn raw date and
 * amount strings into display text, and Week also sends its result through the same catalog.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Crow.Guild
{
    /// <summary>
    /// Static lookup from Korean source text to its English, Japanese, Traditional Chinese and
    /// Portuguese forms, plus helpers that relabel Unity Text components and format week dates and
    /// amounts. The Korean string is the key for every lookup, so callers pass the Korean text,
    /// never a translated one.
    /// </summary>
    public static class GuildLocalization
    {
        /// <summary>
        /// This is read on every call, so a locale change takes effect on the next lookup without
        /// any reset. Without a TextManager instance the locale is English, not Korean, so code
        /// that runs before that singleton exists shows English text.
        /// </summary>
        public static Locale CurrentLocale =>
            Singleton<TextManager>.HasInstance ? Singleton<TextManager>.Instance.locale : Locale.EN;

        /// <summary>
        /// Exposes the keys without copying. The catalog is never changed after type
        /// initialization, so enumerating it cannot be invalidated.
        /// </summary>
        public static IEnumerable<string> Sources => Catalog.Keys;

        /// <summary>
        /// The null check comes first because Dictionary.ContainsKey throws on a null key, so a
        /// null source is reported as absent. Matching is ordinal, so a key that differs by one
        /// space, a newline or its normalization form is not found.
        /// </summary>
        public static bool Contains(string source) =>
            source != null && Catalog.ContainsKey(source);

        /// <summary>
        /// Shorthand for the current locale. With no args the template comes back unformatted and
        /// its placeholder braces stay visible: T("보유 {0} / {1}") in English gives "Owned {0} /
        /// {1}".
        /// </summary>
        public static string T(string source, params object[] args) =>
            ForLocale(CurrentLocale, source, args);

        /// <summary>
        /// Returns the raw template for one locale with its placeholders still in place. It never
        /// returns null.
        /// </summary>
        public static string Template(Locale locale, string source)
        {
            // A null source yields an empty string in every locale, with or without arguments.
            if (source == null) return string.Empty;
            // A key missing from the catalog is shown as-is only in Korean. Every other locale,
            // Japanese and Portuguese included, gets the same English prompt, so a missing or
            // mistyped key appears as that prompt rather than as Korean text.
            if (!Catalog.TryGetValue(source, out string[] translations))
                return locale == Locale.KOR
                    ? source
                    : "Please refresh guild information.";

            // Array slots are fixed: 0 English, 1 Japanese, 2 Traditional Chinese, 3 Portuguese.
            // Korean never reads the array because the key is the Korean text itself. Any locale
            // without its own arm, English included, reads slot 0. Every catalog array needs all
            // four slots, or choosing a later locale throws IndexOutOfRangeException.
            return locale switch
            {
                Locale.KOR => source,
                Locale.JP => translations[1],
                Locale.TW => translations[2],
                Locale.PT => translations[3],
                _ => translations[0]
            };
        }

        /// <summary>
        /// Looks up the template, then formats it. Formatting uses the invariant culture so numeric
        /// arguments print the same in every locale: 1234.5 prints "1234.5", never "1234,5" under
        /// Portuguese.
        /// </summary>
        public static string ForLocale(Locale locale, string source, params object[] args)
        {
            // Template has already turned a null source or an unknown key into a non-null string,
            // so string.Format never receives a null format here. As another trace,
            // ForLocale(Locale.JP, "보스 처치 {0} / 3", 2) reads slot 1, "ボス討伐 {0} / 3", and formats
            // it to "ボス討伐 2 / 3". The invariant culture applies only to how the arguments are
            // printed; it has no effect on which translation is chosen.
            string template = Template(locale, source);
            // Formatting runs only when at least one argument is given, and an explicit null array
            // counts as none. For example, ForLocale(Locale.EN, "보유 {0} / {1}", 2, 4) gives "Owned
            // 2 / 4". Arguments beyond the template's highest placeholder are ignored. The English
            // fallback prompt has no placeholders, so an unknown key drops all its arguments. A
            // template naming {2} with only two arguments throws FormatException.
            return args == null || args.Length == 0
                ? template
                : string.Format(CultureInfo.InvariantCulture, template, args);
        }

        /// <summary>
        /// Uses the locale that is current at the moment of the call.
        /// </summary>
        public static void LocalizeLabels(GameObject root) =>
            LocalizeLabels(root, CurrentLocale);

        /// <summary>
        /// Translates the fixed captions under root in place. The first call on a Text records its
        /// Korean source, and later calls, for example after a language switch, translate from that
        /// record rather than from what the Text shows now. So this must first run while the
        /// captions still hold their Korean catalog text. A caption that other code rewrites
        /// afterwards is put back to its recorded source on the next call.
        /// </summary>
        public static void LocalizeLabels(GameObject root, Locale locale)
        {
            // Unity's overloaded equality treats a destroyed object as null, so a root destroyed
            // earlier is skipped as well.
            if (root == null) return;
            // The true flag includes inactive children, so hidden panels are relabeled too and are
            // already translated when shown. The root's own Text, if it has one, is included.
            foreach (Text text in root.GetComponentsInChildren<Text>(true))
            {
                // Chat and ranking rows are skipped outright, inactive ones included, so their
                // Text never gets a record even when it matches a catalog key.
                if (text.GetComponentInParent<ChatListItem>(true) != null ||
                    text.GetComponentInParent<RankingListItem>(true) != null) continue;
                // The search starts on the Text's own GameObject and moves up through its
                // ancestors, returning the nearest InputField, inactive ones included. Any Text
                // under a field is found this way, but only the field's textComponent and
                // placeholder references are compared below. Other Texts inside a field go through
                // the same role and name checks as any other caption.
                InputField input = text.GetComponentInParent<InputField>(true);
                // The field's text component holds what the user typed and is never overwritten;
                // only its placeholder is eligible.
                if (input != null && input.textComponent == text) continue;
                // This compares references: only the Graphic that the field lists as its
                // placeholder qualifies, whatever its GameObject is called. Placeholders hold hint
                // text such as "길드 이름 검색", which is a catalog key, so field hints are translated
                // along with the captions.
                bool isPlaceholder = input != null && input.placeholder == text;
                // Only a Text named exactly "Label" whose direct parent carries the Button counts.
                // A label nested one level deeper does not match here and needs a fixed name
                // instead.
                bool isButtonLabel = text.name == "Label" &&
                    text.transform.parent != null && text.transform.parent.GetComponent<Button>() != null;
                // Any TabButton ancestor, active or not, makes the Text a tab label whatever its
                // name.
                bool isTabLabel = text.GetComponentInParent<TabButton>(true) != null;
                // Any Text named "Title" counts unless it sits inside an economy row or a shop
                // card. Only these titles get the diamond decoration stripped and the stars
                // resized.
                bool isGuildResultTitle = text.name == "Title" &&
                    text.GetComponentInParent<GuildEconomyRow>() == null &&
                    text.GetComponentInParent<GuildShopCard>() == null;

                // A Text that fills none of these roles and has no name in FixedLabelNames is left
                // untouched and gets no record.
                if (!isPlaceholder && !isButtonLabel && !isTabLabel && !isGuildResultTitle &&
                    !FixedLabelNames.Contains(text.name)) continue;
                // The record is checked before text.text is read. After the first pass text.text
                // holds a translation, which is not a catalog key and would otherwise be skipped
                // for good.
                if (!Labels.TryGetValue(text, out LabelSource source))
                {
                    // This is the caption as it stands on the first pass, decoration included. The
                    // if block below may narrow it to the bare key before the catalog check. Later
                    // passes never reach this line for the same Text, so its current translated
                    // text is never used as a lookup key.
                    string value = text.text;
                    // This stays empty unless the diamond test below passes. Undecorated labels
                    // therefore store an empty prefix, and concatenating it adds nothing.
                    string prefix = "";
                    // Like the prefix, this changes only when both ends of a result title match
                    // the decoration. The two values are always set together, so a record never
                    // holds one side's diamond without the other.
                    string suffix = "";
                    // The decoration is matched exactly and ordinally: a diamond and two spaces on
                    // each side. A title decorated on one side only is looked up whole, so it is
                    // not found unless that exact string is a key.
                    if (isGuildResultTitle && value.StartsWith("◆  ", StringComparison.Ordinal) &&
                        value.EndsWith("  ◆", StringComparison.Ordinal))
                    {
                        // These are the same literals that StartsWith and EndsWith tested, so
                        // their Length values, three each, are exactly the characters that
                        // Substring removes next. If one literal changes without the other, the
                        // cut no longer matches the test and the key comes out clipped or padded.
                        prefix = "◆  ";
                        // The record keeps these strings for as long as the Text lives, and
                        // nothing later updates them. A title that passed this test once gets the
                        // diamonds back on every later call, whatever other code writes into it in
                        // between.
                        suffix = "  ◆";
                        // For example, "◆  전투 결과  ◆" has 11 characters; removing 3 from each end
                        // leaves the 5-character key "전투 결과".
                        value = value.Substring(prefix.Length, value.Length - prefix.Length - suffix.Length);
                    }
                    // Text that is not a catalog key, or that still holds a placeholder brace, is
                    // skipped without a record, so it is examined again on every later call.
                    // Templates with braces need arguments this method cannot supply, so they are
                    // left for the code that fills them.
                    if (!Contains(value) || value.IndexOf('{') >= 0) continue;
                    // The prefix and suffix are kept so the decoration is put back around every
                    // later translation.
                    source = new LabelSource { Text = value, Prefix = prefix, Suffix = suffix };
                    // Add would throw on an existing key, but the TryGetValue above ensures this
                    // Text has no record yet. The table holds the Text weakly, so the record goes
                    // away with the component's managed object.
                    Labels.Add(text, source);
                }

                // GuildText.FromFallback is used only when a TextManager exists and the requested
                // locale is the current one. Any other locale, and every call made without a
                // TextManager, goes through the catalog directly.
                string translated = Singleton<TextManager>.HasInstance && locale == CurrentLocale
                    ? GuildText.FromFallback(source.Text)
                    : ForLocale(locale, source.Text);
                // The prefix and suffix are empty strings unless the diamonds were stripped, so
                // undecorated labels get just the translation.
                text.text = source.Prefix + translated + source.Suffix;
                // This runs after the new text is assigned because the star width depends on the
                // title's preferred width, which is measured from the text it now shows.
                if (isGuildResultTitle) FitTitleDecorations(text);
            }
        }

        /// <summary>
        /// Sizes the star ornaments beside a result title to fill the room left on each side of the
        /// text, keeping their 123:26 width-to-height ratio. It hides them when that room is too
        /// small.
        /// </summary>
        private static void FitTitleDecorations(Text title)
        {
            // Transform.Find with a plain name searches direct children only, so the stars object
            // must be an immediate child of the title.
            Transform stars = title.transform.Find("GuildTitleStars");
            // The width reference is the title's parent, not the title itself, because the free
            // room is what the container leaves after the centred text. The `as` cast gives null
            // when there is no parent or the parent has no RectTransform, and the check below then
            // returns early.
            RectTransform container = title.transform.parent as RectTransform;
            // A zero width means layout has not run yet. Returning here leaves the stars at their
            // previous size and visibility rather than hiding them.
            if (stars == null || container == null || container.rect.width <= 0f) return;
            // The gap is subtracted once on each side, between the title's edge and the stars.
            // Raising it by 1 lowers the computed side room by 1, which shrinks the stars by 1
            // until the clamp at 0 or 123 takes over.
            const float gap = 12f;
            // Both limits derive from the height of 26: minWidth is 26 × 24 / 26 = 24 and
            // fullWidth is 26 × 123 / 26 = 123.
            const float starHeight = 26f, minWidth = starHeight * 24f / 26f, fullWidth = starHeight * 123f / 26f;
            // This is the room on one side of the title: half the container, minus the fixed 32
            // and 81, minus the gap, minus half the title's width. For example, an 800-wide
            // container with a 300-wide title gives 400 − 32 − 81 − 12 − 150 = 125.
            float side = container.rect.width * 0.5f - 32f - 81f - gap -
                title.preferredWidth * 0.5f;
            // Continuing the example, 125 is capped at 123, the full size. A 360-wide title gives
            // 95, which is kept as is. A negative result becomes 0.
            float width = Mathf.Clamp(side, 0f, fullWidth);
            // Below a width of 24 the stars are hidden. The sizes are still written afterwards, so
            // they are right if the object is shown again later.
            stars.gameObject.SetActive(width >= minWidth);
            // Iterating a Transform visits its direct children, and foreach casts each one, so
            // every child of the stars object must be a RectTransform or this throws
            // InvalidCastException. Height follows width at 26/123: width 123 gives height 26, and
            // width 95 gives about 20.1.
            foreach (RectTransform reference in stars)
                reference.sizeDelta = new Vector2(width, starHeight * width / fullWidth);
        }

        /// <summary>
        /// Uses the locale that is current at the moment of the call.
        /// </summary>
        public static string Week(string value)
        {
            // CurrentLocale is read when this runs and the result is a plain string. Text that a
            // caller has already assigned from it stays in the old language after a locale change
            // until the caller calls Week again. LocalizeLabels records do not cover it.
            return Week(CurrentLocale, value);
        }

        /// <summary>
        /// Turns an eight-digit year-month-day string into a localized week caption. Only the month
        /// and day are shown; the year is parsed but dropped.
        /// </summary>
        public static string Week(Locale locale, string value)
        {
            // This is an exact parse with no whitespace allowed. Anything other than eight digits
            // forming a real date, null included, falls back to the plain word for "weekly" in the
            // requested locale.
            if (!DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                return ForLocale(locale, "주간");
            // This is declared without a value. Every arm of the switch below, default included,
            // assigns both it and culture before the break, and that is what satisfies C#'s
            // definite assignment when ToString reads them. A new case that leaves either one
            // unset will not compile.
            string format;
            CultureInfo culture;
            // In every arm, M and d are the one- and two-digit month and day specifiers, so
            // single-digit values print without a leading zero. MMM is the culture's abbreviated
            // month name. Only the PT and default arms depend on the culture's month names. Every
            // arm formats the same parsed date; only the pattern and the culture change.
            switch (locale)
            {
                // Korean, Japanese and Chinese use the invariant culture because their formats
                // hold only the numeric month and day plus literal characters, which a custom
                // format copies unchanged. This format string is applied directly and is not
                // looked up in the catalog.
                case Locale.KOR:
                    // In a custom format string, characters that are not format specifiers are
                    // copied as they are. The Hangul 월 and 일 and the space between them therefore
                    // appear unchanged around the numbers.
                    format = "M월 d일";
                    // The invariant culture uses the Gregorian calendar, so the month and day
                    // numbers come from the Gregorian date no matter what calendar the device's
                    // culture uses. The literal Hangul also comes out the same under any culture.
                    culture = CultureInfo.InvariantCulture;
                    break;
                // This case label has no body, so Japanese falls through into the Traditional
                // Chinese arm, and the two share one pattern and culture. Giving Japanese its own
                // pattern means adding a separate arm with its own assignments and break.
                case Locale.JP:
                case Locale.TW:
                    // Unlike the Korean pattern, this has no spaces, so the month, 月, the day and
                    // 日 run together. Both characters are literal text to the formatter, as the
                    // Hangul is in the Korean pattern.
                    format = "M月d日";
                    // The invariant culture is used here for the same reason as in the Korean arm:
                    // the output holds only numbers and literal characters, and the Gregorian
                    // calendar fixes which numbers those are.
                    culture = CultureInfo.InvariantCulture;
                    break;
                // Portuguese and English take their month abbreviations from the culture. 'de' is
                // quoted so it is copied as text, since d on its own is the day specifier.
                case Locale.PT:
                    // The day comes first in this pattern, and the abbreviated month name comes
                    // last, after the quoted literal. The month abbreviation comes from pt-BR, not
                    // from the catalog.
                    format = "d 'de' MMM";
                    // GetCultureInfo returns a cached, read-only instance, so calling Week
                    // repeatedly does not build a new culture each time. It throws
                    // CultureNotFoundException if the platform has no data for that culture name.
                    culture = CultureInfo.GetCultureInfo("pt-BR");
                    break;
                // Any locale without its own case, English included, puts the English month
                // abbreviation first and the day second.
                default:
                    // The abbreviated month comes first, a space follows, and the unpadded day
                    // comes last. Locales that fall through to default get this English order and
                    // English month names, not a Korean or invariant pattern.
                    format = "MMM d";
                    // The named culture supplies the English month abbreviations. Like pt-BR, it
                    // is fetched from the cache and is read-only, and it throws
                    // CultureNotFoundException if the platform lacks it.
                    culture = CultureInfo.GetCultureInfo("en-US");
                    break;
            }
            // The formatted date goes in as the argument of the "{0} 주간" template, so each locale
            // also wraps it in its own words: English gives "Week of {0}" and Japanese "{0}の週".
            return ForLocale(locale, "{0} 주간", date.ToString(format, culture));
        }

        /// <summary>
        /// Uses the locale that is current at the moment of the call.
        /// </summary>
        public static string DisplayUnits(string value)
        {
            // CurrentLocale is read at the time of the call and passed on unchanged. The string
            // returned is not tied to any later locale change, so callers must call this again to
            // refresh a displayed amount.
            return DisplayUnits(CurrentLocale, value);
        }

        /// <summary>
        /// Formats a non-negative whole amount given as text, of any length.
        /// </summary>
        public static string DisplayUnits(Locale locale, string value)
        {
            // Parsing uses NumberStyles.Integer with the current culture. Surrounding whitespace
            // and a sign are allowed, but group separators and decimal points are not, so "1,000"
            // or "1.5" give the dash. Null, empty, non-numeric and negative values all give "—",
            // while zero is accepted.
            if (!System.Numerics.BigInteger.TryParse(value, out System.Numerics.BigInteger amount) || amount < 0)
                return "—";
            // The explicit conversion to double keeps only about 15–17 significant digits. Amounts
            // above 2^53 are rounded, and an amount beyond double's range becomes infinity.
            return ((double)amount).ToCurrencyString(0, ExtensionMethods.CurrencyType.Default);
        }

        /// <summary>
        /// Per-Text record of the caption's catalog key and of the decoration stripped from around
        /// it.
        /// </summary>
        private sealed class LabelSource
        {
            /// <summary>
            /// The bare Korean key, without prefix or suffix.
            /// </summary>
            public string Text;
            /// <summary>
            /// Defaults to empty so that concatenation never meets null for undecorated labels.
            /// </summary>
            public string Prefix = "";
            /// <summary>
            /// Set only by LocalizeLabels when both diamonds were found, and never changed
            /// afterwards. Every later relabel appends it after the translation. The empty default
            /// matters because this field is concatenated for every label, decorated or not.
            /// </summary>
            public string Suffix = "";
        }

        /// <summary>
        /// Maps Korean source text to its translations, matched ordinally. Each entry lists exactly
        /// four strings in the order English, Japanese, Traditional Chinese, Portuguese. Entries
        /// are set through the indexer, so a key listed twice keeps only its last array and raises
        /// no error at type initialization; search for a key before adding it. Leading or trailing
        /// spaces and newlines belong to the key, and each translation repeats them so the text
        /// still joins up around it. A translation may move placeholders but must keep the key's
        /// indices, because arguments are supplied in the key's order. The unit words step by 10^4
        /// from 만 to 양, that is ×10^4 up to ×10^28; English and Portuguese show the power instead
        /// of a word. Keys containing a brace are never applied by LocalizeLabels.
        /// </summary>
        private static readonly Dictionary<string, string[]> Catalog = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["길드 상점: 1장 {0}코인 · 계정당 주 {1}회"] = new[] { "Guild Shop: {0} coins per ticket · {1} per account weekly", "ギルドショップ：1枚{0}コイン・1アカウント週{1}回", "公會商店：每張{0}硬幣・每帳號每週{1}次", "Loja da guilda: {0} moedas por ingresso · {1} por conta por semana" },
            ["입장권 보유 한도"] = new[] { "Ticket capacity", "入場券所持上限", "入場券持有上限", "Limite de ingressos" },
            ["길드 입장권을 구매했습니다."] = new[] { "Guild ticket purchased.", "ギルド入場券を購入しました。", "已購買公會入場券。", "Ingresso da guilda comprado." },
            ["입장권을 최대 4장까지 보유할 수 있습니다."] = new[] { "You can hold up to 4 tickets.", "入場券は最大4枚まで所持できます。", "最多可持有4張入場券。", "Você pode guardar até 4 ingressos." },
            ["획득 방법"] = new[] { "How to Obtain", "入手方法", "取得方式", "Como obter" },
            ["길드 던전 입장권"] = new[] { "Guild Dungeon Ticket", "ギルドダンジョン入場券", "公會地城入場券", "Ingresso da Masmorra da Guilda" },
            ["길드 협동 던전에 입장할 때 1장을 사용합니다."] = new[] { "Use one ticket to enter the guild co-op dungeon.", "ギルド協力ダンジョンへの入場時に1枚使用します。", "進入公會合作地城時使用1張。", "Use um ingresso para entrar na masmorra cooperativa da guilda." },
            ["매일 UTC 00:00에 {0}장 충전 · 최대 {1}장 보유"] = new[] { "Refills {0} daily at 00:00 UTC · Hold up to {1}", "毎日UTC 00:00に{0}枚補充・最大{1}枚所持", "每日UTC 00:00補充{0}張・最多持有{1}張", "Receba {0} por dia às 00:00 UTC · Máximo de {1}" },
            ["보유 {0} / {1}"] = new[] { "Owned {0} / {1}", "所持 {0} / {1}", "持有 {0} / {1}", "Em posse {0} / {1}" },
            ["입장권 정보를 확인하고 있습니다."] = new[] { "Checking ticket information.", "入場券情報を確認しています。", "正在確認入場券資訊。", "Verificando informações dos ingressos." },
            ["다음 충전까지 {0}"] = new[] { "Next refill in {0}", "次の補充まで {0}", "距離下次補充 {0}", "Próxima recarga em {0}" },
            ["접속 중"] = new[] { "Online", "オンライン", "在線", "Online" },
            ["방금 전"] = new[] { "Just now", "たった今", "剛剛", "Agora mesmo" },
            ["{0}분 전"] = new[] { "{0}m ago", "{0}分前", "{0}分鐘前", "há {0} min" },
            ["{0}시간 전"] = new[] { "{0}h ago", "{0}時間前", "{0}小時前", "há {0} h" },
            ["{0}일 전"] = new[] { "{0}d ago", "{0}日前", "{0}天前", "há {0} d" },
            ["결과 확인"] = new[] { "Check Result", "結果を確認", "確認結果", "Verificar resultado" },
            ["중단"] = new[] { "Stop", "中断", "中斷", "Interromper" },
            ["길드 전투 화면을 준비하지 못했습니다. 다시 접속해 주세요."] = new[] { "The guild battle screen is not ready. Please reconnect.", "ギルド戦闘画面を準備できませんでした。再接続してください。", "無法準備公會戰鬥畫面，請重新連線。", "A tela de batalha da guilda não está pronta. Reconecte-se." },
            ["남은 시간 {0}"] = new[] { "Time left {0}", "残り時間 {0}", "剩餘時間 {0}", "Tempo restante {0}" },
            ["보스 처치 {0} / 3"] = new[] { "Bosses defeated {0} / 3", "ボス討伐 {0} / 3", "擊敗首領 {0} / 3", "Chefes derrotados {0} / 3" },
            ["총 기여도 {0}"] = new[] { "Total contribution {0}", "合計貢献度 {0}", "總貢獻度 {0}", "Contribuição total {0}" },
            ["보스 {0}\n{1}"] = new[] { "Boss {0}\n{1}", "ボス {0}\n{1}", "首領 {0}\n{1}", "Chefe {0}\n{1}" },
            ["보스 {0} 기여도  {1}"] = new[] { "Boss {0} contribution  {1}", "ボス {0} 貢献度  {1}", "首領 {0} 貢獻度  {1}", "Contribuição ao chefe {0}  {1}" },
            ["{0}단계 · 보스 {1} / 3 처치 · {2}"] = new[] { "Stage {0} · Bosses {1} / 3 · {2}", "ステージ {0}・ボス {1} / 3 討伐・{2}", "第 {0} 階段・擊敗首領 {1} / 3・{2}", "Etapa {0} · Chefes {1} / 3 · {2}" },
            ["길드 던전으로 복귀"] = new[] { "Return to guild dungeon", "ギルドダンジョンへ戻る", "返回公會地城", "Voltar à masmorra da guilda" },
            ["전투를 중단하고 현재 기여도를 제출하시겠습니까?\n사용한 입장권은 반환되지 않습니다."] = new[] { "Stop the battle and submit your current contribution?\nThe ticket will not be refunded.", "戦闘を中断して現在の貢献度を送信しますか？\n使用した入場券は返却されません。", "是否中斷戰鬥並提交目前的貢獻度？\n不會退還已使用的入場券。", "Interromper a batalha e enviar sua contribuição atual?\nO ingresso não será devolvido." },
            ["보스 공략 완료"] = new[] { "Bosses defeated", "ボス討伐完了", "首領攻略完成", "Chefes derrotados" },
            ["전투 종료"] = new[] { "Battle ended", "戦闘終了", "戰鬥結束", "Batalha encerrada" },
            ["제한 시간 종료"] = new[] { "Time is up", "制限時間終了", "時間到", "Tempo esgotado" },
            ["전투 중단"] = new[] { "Battle interrupted", "戦闘中断", "戰鬥中斷", "Batalha interrompida" },
            ["전투 결과"] = new[] { "Battle result", "戦闘結果", "戰鬥結果", "Resultado da batalha" },
            ["기여도 반영 완료\n단계 보상은 길드의 누적 기여도에 따라 열립니다."] = new[] { "Contribution applied\nStage rewards unlock with your guild’s total contribution.", "貢献度の反映完了\nステージ報酬はギルドの累計貢献度に応じて解放されます。", "貢獻度已計入\n階段獎勵依公會累積貢獻度解鎖。", "Contribuição aplicada\nRecompensas de etapa são liberadas pela contribuição total da guilda." },
            ["결과를 저장하지 못했습니다.\n게임을 종료하지 말고 결과 확인을 눌러 주세요."] = new[] { "Could not save the result.\nKeep the game open and tap Check Result.", "結果を保存できませんでした。\nゲームを終了せず「結果を確認」を押してください。", "無法儲存結果。\n請勿關閉遊戲，並點擊「確認結果」。", "Não foi possível salvar o resultado.\nMantenha o jogo aberto e toque em Verificar resultado." },
            ["결과 저장 중"] = new[] { "Saving result", "結果を保存中", "正在儲存結果", "Salvando resultado" },
            ["결과를 다시 확인해 주세요.\n입장권을 추가로 사용하지 않습니다."] = new[] { "Please check the result again.\nNo additional ticket is used.", "結果を再確認してください。\n入場券は追加で消費されません。", "請再次確認結果。\n不會額外使用入場券。", "Verifique o resultado novamente.\nNenhum ingresso adicional será usado." },
            ["이전 전투 결과를 확인해 주세요."] = new[] { "Please check the previous battle result.", "前の戦闘結果を確認してください。", "請確認先前的戰鬥結果。", "Verifique o resultado da batalha anterior." },
            ["기여도가 반영되지 않았습니다.\n길드 던전으로 복귀해 상태를 확인해 주세요."] = new[] { "This contribution was not applied.\nReturn to the guild dungeon to check its status.", "貢献度が反映されませんでした。\nギルドダンジョンへ戻って状態を確認してください。", "此次貢獻度未計入。\n請返回公會地城確認狀態。", "Esta contribuição não foi aplicada.\nVolte à masmorra da guilda para verificar o estado." },
            ["미션"] = new[] { "Missions", "ミッション", "任務", "Missões" },
            ["상점"] = new[] { "Shop", "ショップ", "商店", "Loja" },
            ["랭킹"] = new[] { "Ranking", "ランキング", "排名", "Ranking" },
            ["\n\n보상은 우편함에서도 수령할 수 있습니다.\n길드 코인으로 지급됩니다."] = new[] { "\n\nRewards can also be claimed from your mailbox.\nPaid in Guild Coins.", "\n\n報酬はメールボックスからも受け取れます。\nギルドコインで付与されます。", "\n\n也可從信箱領取獎勵。\n獎勵以公會硬幣發放。", "\n\nAs recompensas também podem ser resgatadas na caixa de correio.\nSão pagas em Moedas da Guilda." },
            ["\n101위 이하 보상 없음\n피해를 기록한 길드 10개 이상일 때 지급\n계정당 주 1회 · 첫 참여 길드 기준\n그 주에 처음 보스 피해를 기록한 길드의 순위를 따릅니다.\n탈퇴해도 획득한 보상은 유지됩니다."] = new[] { "\nNo rewards for rank 101 or below\nRewards require at least 10 guilds with recorded damage\n1 time per account per week · Based on your first participating guild\nUses the rank of the guild where you first dealt boss damage that week.\nEarned rewards remain yours even if you leave.", "\n101位以下は報酬なし\nダメージを記録したギルドが10以上で報酬付与\nアカウントごとに週1回・最初に参加したギルドが基準\nその週に初めてボスにダメージを与えたギルドの順位が適用されます。\n脱退しても獲得済みの報酬は保持されます。", "\n第101名以下無獎勵\n至少10個公會記錄傷害才會發放\n每個帳號每週1次・以首次參與的公會為準\n依據該週首次對首領造成傷害時所屬公會的排名。\n退出公會後仍保留已獲得的獎勵。", "\nSem recompensas do 101º lugar em diante\nÉ preciso que pelo menos 10 guildas registrem dano\n1 vez por conta por semana · Vale a primeira guilda participante\nUsa a posição da guilda em que você causou dano ao chefe pela primeira vez na semana.\nAs recompensas obtidas são mantidas mesmo ao sair." },
            ["Lv.{0} · 이번 주 점수 {1}"] = new[] { "Lv.{0} · Weekly score {1}", "Lv.{0} · 今週のスコア {1}", "Lv.{0} · 本週分數 {1}", "Nv.{0} · Pontos da semana {1}" },
            ["\n길드 레벨 "] = new[] { "\nGuild Level ", "\nギルドレベル ", "\n公會等級 ", "\nNível da Guilda " },
            ["\n길드 코인 "] = new[] { "\nGuild Coins ", "\nギルドコイン ", "\n公會硬幣 ", "\nMoedas da Guilda " },
            ["\n수령 완료"] = new[] { "\nClaimed", "\n受取済み", "\n已領取", "\nResgatado" },
            ["\n첫 참여 길드에서 획득한 보상입니다."] = new[] { "\nEarned with your first participating guild.", "\n最初に参加したギルドで獲得した報酬です。", "\n這是在首次參與的公會獲得的獎勵。", "\nRecompensa obtida na primeira guilda em que você participou." },
            ["\n피해를 기록한 길드 "] = new[] { "\nGuilds with Recorded Damage ", "\nダメージを記録したギルド ", "\n已記錄傷害的公會 ", "\nGuildas com dano registrado " },
            ["  ·  길드 코인 +"] = new[] { "  ·  Guild Coins +", "  ·  ギルドコイン +", "  ·  公會硬幣 +", "  ·  Moedas da Guilda +" },
            ["  ·  길드원 기여"] = new[] { "  ·  Member Contribution", "  ·  メンバー貢献度", "  ·  成員貢獻", "  ·  Contribuição dos membros" },
            [" (나)"] = new[] { " (Me)", " (自分)", " (我)", " (Eu)" },
            [" / 16회 참여"] = new[] { " / 16 participations", " / 16回参加", " / 16次參與", " / 16 participações" },
            [" / 30단계 달성\n누적 기여도 "] = new[] { " / 30 stages cleared\nTotal Contribution ", " / 30段階達成\n累計貢献度 ", " / 30階段達成\n累積貢獻度 ", " / 30 etapas concluídas\nContribuição total " },
            [" / 4회  ·  이번 주 "] = new[] { " / 4 times  ·  This Week ", " / 4回  ·  今週 ", " / 4次  ·  本週 ", " / 4 vezes  ·  Nesta semana " },
            [" · 오늘 길드 EXP "] = new[] { " · Guild EXP Today ", " · 本日のギルドEXP ", " · 今日公會EXP ", " · EXP da Guilda hoje " },
            [" 남은 구매 "] = new[] { " Purchases Left ", " 残り購入回数 ", " 剩餘購買次數 ", " Compras restantes " },
            [" 달성 보상"] = new[] { " Milestone Reward", " 達成報酬", " 達成獎勵", " Recompensa de marco" },
            [" 주간"] = new[] { " Weekly", " 週間", " 每週", " Semanal" },
            [" 주간 보상을 받으시겠습니까?"] = new[] { " weekly reward—claim it?", " の週間報酬を受け取りますか？", " 的每週獎勵，是否領取？", " de recompensa semanal. Resgatar?" },
            [" 중단 결과 확인을 눌러 주세요."] = new[] { " Please tap Check Interrupted Result.", " 「中断結果を確認」を押してください。", " 請點擊「確認中斷結果」。", " Toque em Verificar resultado interrompido." },
            [". 다시 확인해 주세요."] = new[] { ". Please check again.", "。もう一度確認してください。", "。請再次確認。", ". Verifique novamente." },
            ["0~60자"] = new[] { "0–60 characters", "0～60文字", "0～60字", "0–60 caracteres" },
            ["24시간 후 만료"] = new[] { "Expires in 24 hours", "24時間後に期限切れ", "24小時後到期", "Expira em 24 horas" },
            ["2~12자"] = new[] { "2–12 characters", "2～12文字", "2～12字", "2–12 caracteres" },
            ["Lv.{0} · {1} 등급"] = new[] { "Lv.{0} · Grade {1}", "Lv.{0} · {1}等級", "Lv.{0} · {1}階級", "Nv.{0} · Grau {1}" },
            ["M월 d일"] = new[] { "M/d", "M月d日", "M月d日", "d/M" },
            ["{0} (나)"] = new[] { "{0} (Me)", "{0} (自分)", "{0} (我)", "{0} (Eu)" },
            ["{0} {1}%"] = new[] { "{0} {1}%", "{0} {1}%", "{0} {1}%", "{0} {1}%" },
            ["{0} × {1}\n길드 코인 {2}으로 구매하시겠습니까?"] = new[] { "{0} × {1}\nBuy for {2} Guild Coins?", "{0} × {1}\nギルドコイン{2}で購入しますか？", "{0} × {1}\n是否花費{2}公會硬幣購買？", "{0} × {1}\nComprar por {2} Moedas da Guilda?" },
            ["{0} 남은 구매 {1} / {2}"] = new[] { "{0} Purchases Left {1} / {2}", "{0} 残り購入回数 {1} / {2}", "{0} 剩餘購買次數 {1} / {2}", "{0} Compras restantes {1} / {2}" },
            ["{0} 주간"] = new[] { "Week of {0}", "{0}の週", "{0}當週", "Semana de {0}" },
            ["{0}~{1}위"] = new[] { "Ranks {0}–{1}", "{0}～{1}位", "第{0}～{1}名", "Posições {0}–{1}" },
            ["{0}님에게 길드장을 위임할까요? 위임 후에는 일반 길드원이 됩니다."] = new[] { "Transfer guild leadership to {0}? You will become a regular member.", "{0}さんにギルド長を譲りますか？譲渡後は一般メンバーになります。", "將會長職位轉讓給{0}？轉讓後你將成為一般成員。", "Transferir a liderança da guilda para {0}? Você passará a ser um membro comum." },
            ["{0}님에게 길드장을 위임했습니다."] = new[] { "Guild leadership transferred to {0}.", "{0}さんにギルド長を譲りました。", "已將會長職位轉讓給{0}。", "A liderança da guilda foi transferida para {0}." },
            ["{0}님에게 길드장이 자동 위임되었습니다."] = new[] { "Guild leadership automatically transferred to {0}.", "{0}さんにギルド長が自動で引き継がれました。", "會長職位已自動轉讓給{0}。", "A liderança da guilda foi transferida automaticamente para {0}." },
            ["{0}님을 추방할까요? 추방된 길드원은 12시간 동안 길드에 가입할 수 없습니다."] = new[] { "Kick {0}? Kicked members cannot join a guild for 12 hours.", "{0}さんを追放しますか？追放されたメンバーは12時間ギルドに加入できません。", "踢出{0}？被踢出的成員在12小時內無法加入公會。", "Expulsar {0}? Membros expulsos não podem entrar em uma guilda por 12 horas." },
            ["{0}님의 직책이 변경되었습니다."] = new[] { "{0}'s role has changed.", "{0}さんの役職が変更されました。", "{0}的職位已變更。", "O cargo de {0} foi alterado." },
            ["{0}님이 가입했습니다."] = new[] { "{0} has joined.", "{0}さんが加入しました。", "{0}已加入。", "{0} entrou." },
            ["{0}님이 추방되었습니다."] = new[] { "{0} has been kicked.", "{0}さんが追放されました。", "{0}已被踢出。", "{0} foi expulso." },
            ["{0}님이 탈퇴했습니다."] = new[] { "{0} has left.", "{0}さんが脱退しました。", "{0}已退出。", "{0} saiu." },
            ["{0}단계 · 협동 보스"] = new[] { "Stage {0} · Co-op Boss", "{0}段階 · 協力ボス", "第{0}階段 · 協作首領", "Etapa {0} · Chefe cooperativo" },
            ["{0}등급 · {1}명"] = new[] { "Grade {0} · {1} Members", "{0}等級 · {1}人", "{0}階級 · {1}人", "Grau {0} · {1} membros" },
            ["{0}시간 후 만료"] = new[] { "Expires in {0} hours", "{0}時間後に期限切れ", "{0}小時後到期", "Expira em {0} horas" },
            ["{0}위"] = new[] { "Rank {0}", "{0}位", "第{0}名", "Posição {0}" },
            ["가입"] = new[] { "Join", "加入", "加入", "Entrar" },
            ["가입 방식"] = new[] { "Join Method", "加入方法", "加入方式", "Forma de entrada" },
            ["가입 신청"] = new[] { "Applications", "加入申請", "加入申請", "Solicitações" },
            ["가입 신청 0"] = new[] { "Applications 0", "加入申請 0", "加入申請 0", "Solicitações 0" },
            ["가입 신청 {0}"] = new[] { "Applications {0}", "加入申請 {0}", "加入申請 {0}", "Solicitações {0}" },
            ["가입 신청은 최대 3곳까지 할 수 있습니다."] = new[] { "You can apply to up to 3 guilds.", "加入申請は最大3ギルドまで送れます。", "最多可向3個公會提出申請。", "Você pode solicitar entrada em até 3 guildas." },
            ["가입 신청을 보냈습니다. 24시간 안에 승인되지 않으면 취소됩니다."] = new[] { "Application sent. It will be canceled if not approved within 24 hours.", "加入申請を送りました。24時間以内に承認されない場合は取り消されます。", "已送出加入申請。若24小時內未獲批准，將自動取消。", "Solicitação enviada. Será cancelada se não for aprovada em 24 horas." },
            ["가입 신청을 찾을 수 없습니다. 이미 처리되었을 수 있습니다."] = new[] { "Application not found. It may have already been processed.", "加入申請が見つかりません。すでに処理された可能性があります。", "找不到加入申請，可能已處理。", "Solicitação não encontrada. Ela pode já ter sido processada." },
            ["가입 신청이 만료되었습니다."] = new[] { "The application has expired.", "加入申請の期限が切れました。", "加入申請已到期。", "A solicitação expirou." },
            ["가입된 길드가 없습니다."] = new[] { "You are not in a guild.", "ギルドに加入していません。", "尚未加入公會。", "Você não está em uma guilda." },
            ["개 · "] = new[] { "(guilds) · ", "ギルド · ", "個 · ", "(guildas) · " },
            ["개 이상일 때 순위 보상 지급"] = new[] { "(guilds) or more required for ranking rewards", "ギルド以上で順位報酬付与", "個以上才發放排名獎勵", "(guildas) ou mais para liberar recompensas de classificação" },
            ["개인 기여 순위에는 별도 보상이 없습니다.\n현재 길드에서 기록한 이번 주 피해만 표시됩니다."] = new[] { "Personal contribution rankings have no separate rewards.\nOnly this week's damage recorded in your current guild is shown.", "個人貢献度の順位に別途報酬はありません。\n現在のギルドで記録した今週のダメージのみ表示されます。", "個人貢獻排名沒有額外獎勵。\n僅顯示本週在目前公會記錄的傷害。", "A classificação de contribuição individual não tem recompensas separadas.\nExibe apenas o dano desta semana registrado na sua guilda atual." },
            ["거절"] = new[] { "Reject", "拒否", "拒絕", "Recusar" },
            ["검색"] = new[] { "Search", "検索", "搜尋", "Buscar" },
            ["검색 결과가 없습니다."] = new[] { "No results found.", "検索結果がありません。", "找不到搜尋結果。", "Nenhum resultado encontrado." },
            ["길드 정보를 조회 중입니다..."] = new[] { "Loading guilds...", "ギルド情報を照会中です...", "正在查詢公會資訊...", "Carregando guildas..." },
            ["결과 저장에 실패했습니다. 게임을 종료하지 말고 결과 확인을 눌러 주세요."] = new[] { "Failed to save the result. Keep the game open and tap Check Result.", "結果を保存できませんでした。ゲームを終了せず「結果を確認」を押してください。", "無法儲存結果。請勿關閉遊戲，並點擊「確認結果」。", "Não foi possível salvar o resultado. Mantenha o jogo aberto e toque em Verificar resultado." },
            ["결과를 확인하지 못했습니다. 채팅 기록을 확인한 뒤 다시 시도해 주세요."] = new[] { "Could not verify the result. Check the chat history and try again.", "結果を確認できませんでした。チャット履歴を確認してから再試行してください。", "無法確認結果。請查看聊天記錄後再試。", "Não foi possível verificar o resultado. Confira o histórico do chat e tente novamente." },
            ["경"] = new[] { "×10^16", "京", "京", "×10^16" },
            ["계정의 길드 랭킹을 새로 확인해 주세요."] = new[] { "Refresh your account's guild ranking.", "アカウントのギルドランキングを再確認してください。", "請重新確認帳號的公會排名。", "Atualize a classificação de guilda da sua conta." },
            ["계정의 길드원 기여를 새로 확인해 주세요."] = new[] { "Refresh your account's guild member contribution.", "アカウントのメンバー貢献度を再確認してください。", "請重新確認帳號的公會成員貢獻。", "Atualize a contribuição de membro da guilda da sua conta." },
            ["골드"] = new[] { "Gold", "ゴールド", "金幣", "Ouro" },
            ["골드 던전 입장권"] = new[] { "Gold Dungeon Ticket", "ゴールドダンジョン入場券", "金幣地城入場券", "Ingresso da Masmorra de Ouro" },
            ["골드 획득량 증가"] = new[] { "Increased Gold Gain", "ゴールド獲得量増加", "金幣獲得量提升", "Aumento de ouro obtido" },
            ["공지"] = new[] { "Notice", "お知らせ", "公告", "Aviso" },
            ["구매"] = new[] { "Buy", "購入", "購買", "Comprar" },
            ["구매 완료"] = new[] { "Purchase Complete", "購入完了", "購買完成", "Compra concluída" },
            ["구매했습니다. 보상은 우편함에서 받을 수 있습니다."] = new[] { "Purchased. Claim your rewards from the mailbox.", "購入しました。報酬はメールボックスから受け取れます。", "購買成功。可從信箱領取獎勵。", "Compra realizada. Resgate as recompensas na caixa de correio." },
            ["구매한 상품을 지급하고 있습니다."] = new[] { "Delivering your purchase.", "購入した商品を受け取っています。", "正在發放購買的商品。", "Entregando sua compra." },
            ["구매한 상품을 지급하고 있습니다. 지급 확인으로 다시 확인할 수 있습니다."] = new[] { "Delivering your purchase. Tap Check Delivery to retry.", "購入した商品を受け取っています。「受取確認」で再確認できます。", "正在發放購買的商品。點擊「確認發放」可再次確認。", "Entregando sua compra. Toque em Verificar entrega para tentar novamente." },
            ["상품 지급 복구 정보를 읽을 수 없습니다. 고객지원에서 확인해 주세요."] = new[] { "Delivery recovery data could not be read. Please contact support.", "商品受け取りの復元情報を読み取れません。サポートにお問い合わせください。", "無法讀取商品發放復原資料。請聯絡客服。", "Não foi possível ler os dados de recuperação da entrega. Contate o suporte." },
            ["지급 확인"] = new[] { "Check Delivery", "受取確認", "確認發放", "Verificar entrega" },
            ["주간 · 월간 구매 한도  |  구매한 아이템은 바로 지급됩니다."] = new[] { "Weekly · Monthly Limits  |  Purchased items are delivered directly.", "週間・月間購入上限  |  購入したアイテムは直接受け取れます。", "每週・每月購買上限  |  購買的道具將直接發放。", "Limites semanais · mensais  |  Itens comprados são entregues diretamente." },
            ["이전 요청을 확인했습니다. 구매한 상품은 자동으로 지급됩니다."] = new[] { "Previous request verified. Purchased items are delivered automatically.", "前のリクエストを確認しました。購入した商品は自動で受け取れます。", "已確認先前請求。購買的商品將自動發放。", "Solicitação anterior verificada. Os itens comprados são entregues automaticamente." },
            ["상품 지급 정보를 저장하지 못했습니다. 요청 확인을 다시 눌러 주세요."] = new[] { "Could not save delivery details. Tap Check Request again.", "商品受け取り情報を保存できませんでした。「リクエスト確認」を再度押してください。", "無法儲存商品發放資訊。請再次點擊「確認請求」。", "Não foi possível salvar os dados de entrega. Toque em Verificar solicitação novamente." },
            ["권한이 없습니다."] = new[] { "You do not have permission.", "権限がありません。", "沒有權限。", "Você não tem permissão." },
            ["기사단에 들어가 함께 성장하세요"] = new[] { "Join a guild and grow together", "ギルドに加入して一緒に成長しよう", "加入公會，一同成長", "Entre em uma guilda e cresçam juntos" },
            ["기여 정보를 불러오지 못했습니다. 새로고침해 주세요."] = new[] { "Failed to load contribution data. Please refresh.", "貢献度情報を読み込めませんでした。更新してください。", "無法載入貢獻資訊，請重新整理。", "Não foi possível carregar os dados de contribuição. Atualize." },
            ["기여 정보를 확인하지 못했습니다. 새로고침해 주세요."] = new[] { "Could not verify contribution data. Please refresh.", "貢献度情報を確認できませんでした。更新してください。", "無法確認貢獻資訊，請重新整理。", "Não foi possível verificar os dados de contribuição. Atualize." },
            ["기존 길드 팝업 프리팹을 덮어씁니다. 수동 수정 내용은 사라집니다."] = new[] { "Overwrites the existing guild popup prefab. Manual edits will be lost.", "既存のギルドポップアップPrefabを上書きします。手動での変更は失われます。", "將覆寫現有的公會彈窗Prefab，手動修改將遺失。", "Substitui o prefab existente da janela da guilda. As alterações manuais serão perdidas." },
            ["기타 사유 신고"] = new[] { "Report another issue", "その他の理由で通報", "檢舉其他問題", "Denunciar outro problema" },
            ["길드"] = new[] { "Guild", "ギルド", "公會", "Guilda" },
            ["길드 EXP +"] = new[] { "Guild EXP +", "ギルドEXP +", "公會EXP +", "EXP da Guilda +" },
            ["길드 EXP +{0} · 길드 코인 +{1}"] = new[] { "Guild EXP +{0} · Guild Coins +{1}", "ギルドEXP +{0}・ギルドコイン +{1}", "公會EXP +{0}・公會幣 +{1}", "EXP da guilda +{0} · Moedas da guilda +{1}" },
            ["길드 Lv."] = new[] { "Guild Lv.", "ギルドLv.", "公會Lv.", "Guilda Nv." },
            ["길드 가입 후 확인할 수 있습니다."] = new[] { "Available after joining a guild.", "ギルド加入後に確認できます。", "加入公會後即可查看。", "Disponível após entrar em uma guilda." },
            ["길드 경제 정보를 다시 불러와 주세요."] = new[] { "Please reload the guild economy data.", "ギルド経済情報を再読み込みしてください。", "請重新載入公會經濟資訊。", "Recarregue os dados econômicos da guilda." },
            ["길드 경제 정보를 불러오지 못했습니다. 다시 시도해 주세요."] = new[] { "Failed to load guild economy data. Please try again.", "ギルド経済情報を読み込めませんでした。再試行してください。", "無法載入公會經濟資訊，請重試。", "Não foi possível carregar os dados econômicos da guilda. Tente novamente." },
            ["길드 기능을 준비 중입니다."] = new[] { "Guild features are being prepared.", "ギルド機能を準備中です。", "公會功能準備中。", "As funções de guilda estão sendo preparadas." },
            ["길드 랭킹을 불러오고 있습니다."] = new[] { "Loading guild rankings.", "ギルドランキングを読み込み中です。", "正在載入公會排名。", "Carregando a classificação de guildas." },
            ["길드 랭킹을 확인해 주세요."] = new[] { "Please check the guild rankings.", "ギルドランキングを確認してください。", "請查看公會排名。", "Confira a classificação de guildas." },
            ["길드 레벨 {0} 필요"] = new[] { "Requires Guild Level {0}", "ギルドレベル{0}が必要", "需要公會等級{0}", "Requer nível {0} da guilda" },
            ["길드 레벨이 부족합니다."] = new[] { "Guild level is too low.", "ギルドレベルが足りません。", "公會等級不足。", "O nível da guilda é insuficiente." },
            ["길드 만들기"] = new[] { "Create Guild", "ギルド作成", "建立公會", "Criar guilda" },
            ["길드 미션"] = new[] { "Guild Missions", "ギルドミッション", "公會任務", "Missões da guilda" },
            ["길드 미션 · 상점"] = new[] { "Guild Missions · Shop", "ギルドミッション・ショップ", "公會任務・商店", "Missões · Loja da guilda" },
            ["길드 미션과 상점이 아직 열리지 않았습니다."] = new[] { "Guild missions and the shop are not open yet.", "ギルドミッションとショップはまだ開放されていません。", "公會任務與商店尚未開放。", "As missões e a loja da guilda ainda não estão abertas." },
            ["길드 버프"] = new[] { "Guild Bonus", "ギルドバフ", "公會增益", "Bônus da guilda" },
            ["길드 보스 맵의 배경 또는 플레이어 시작 위치가 없습니다."] = new[] { "The guild boss map is missing its background or player spawn point.", "ギルドボスマップに背景またはプレイヤー開始位置がありません。", "公會首領地圖缺少背景或玩家起始位置。", "Falta o cenário ou o ponto inicial do jogador no mapa do chefe da guilda." },
            ["길드 보스 시작 위치가 겹쳐 있습니다."] = new[] { "Guild boss spawn points overlap.", "ギルドボスの開始位置が重複しています。", "公會首領起始位置重疊。", "Os pontos iniciais dos chefes da guilda se sobrepõem." },
            ["길드 보스 시작 위치가 맵 범위 밖에 있습니다."] = new[] { "Guild boss spawn points are outside the map bounds.", "ギルドボスの開始位置がマップ範囲外にあります。", "公會首領起始位置超出地圖範圍。", "Os pontos iniciais dos chefes da guilda estão fora dos limites do mapa." },
            ["길드 보스 시작 위치는 정확히 3개여야 합니다."] = new[] { "There must be exactly 3 guild boss spawn points.", "ギルドボスの開始位置はちょうど3か所必要です。", "公會首領起始位置必須恰好有3個。", "É necessário ter exatamente 3 pontos iniciais para os chefes da guilda." },
            ["길드 보스 에셋을 불러오지 못했습니다."] = new[] { "Could not load the guild boss assets.", "ギルドボスのアセットを読み込めませんでした。", "無法載入公會首領資源。", "Não foi possível carregar os assets do chefe da guilda." },
            ["별보석이 부족합니다."] = new[] { "Not enough Star Gems.", "星の宝石が足りません。", "星之寶石不足。", "Joias Estelares insuficientes." },
            ["창설 비용 별보석 {0}"] = new[] { "Founding cost: {0} Star Gems", "創設費用 星の宝石{0}", "創設費用 星之寶石{0}", "Custo de fundação: {0} Joias Estelares" },
            ["별보석 {0}개를 사용해 길드를 창설하시겠습니까?"] = new[] { "Spend {0} Star Gems to found this guild?", "星の宝石を{0}個使用してギルドを創設しますか？", "要使用{0}個星之寶石創設公會嗎？", "Gastar {0} Joias Estelares para fundar esta guilda?" },
            ["전투 준비가 끝난 뒤 다시 시도해 주세요."] = new[] { "Please try again once the battle is ready.", "戦闘の準備が整ってから再度お試しください。", "請在戰鬥準備完成後再試一次。", "Tente novamente quando a batalha estiver pronta." },
            ["길드 보스 맵을 불러오지 못했습니다."] = new[] { "Could not load the guild boss map.", "ギルドボスのマップを読み込めませんでした。", "無法載入公會首領地圖。", "Não foi possível carregar o mapa do chefe da guilda." },
            ["보스 차트를 확인해 주세요."] = new[] { "Please check the boss data.", "ボスデータを確認してください。", "請確認首領資料。", "Verifique os dados do chefe." },
            ["보스 프리팹이 없습니다."] = new[] { "The boss prefab is missing.", "ボスのプレハブがありません。", "缺少首領預製物件。", "O prefab do chefe está ausente." },
            ["길드 보스 요청을 완료하지 못했습니다: "] = new[] { "Failed to complete guild boss request: ", "ギルドボスのリクエストを完了できませんでした: ", "無法完成公會首領請求： ", "Não foi possível concluir a solicitação do chefe da guilda: " },
            ["길드 보스 정보를 불러와 주세요."] = new[] { "Please load the guild boss data.", "ギルドボス情報を読み込んでください。", "請載入公會首領資訊。", "Carregue os dados do chefe da guilda." },
            ["길드 상점"] = new[] { "Guild Shop", "ギルドショップ", "公會商店", "Loja da guilda" },
            ["길드 서버에 연결할 수 없습니다. 같은 요청을 다시 시도해 주세요."] = new[] { "Cannot connect to the guild server. Please retry the same request.", "ギルドサーバーに接続できません。同じリクエストを再試行してください。", "無法連線至公會伺服器。請重試同一個請求。", "Não foi possível conectar ao servidor da guilda. Tente novamente a mesma solicitação." },
            ["길드 설정"] = new[] { "Guild Settings", "ギルド設定", "公會設定", "Configurações da guilda" },
            ["길드 성장"] = new[] { "Guild Growth", "ギルド成長", "公會成長", "Crescimento da guilda" },
            ["길드 성장 정보를 불러올 수 없습니다."] = new[] { "Cannot load guild growth data.", "ギルド成長情報を読み込めません。", "無法載入公會成長資訊。", "Não foi possível carregar os dados de crescimento da guilda." },
            ["길드 소개"] = new[] { "Guild Description", "ギルド紹介", "公會介紹", "Descrição da guilda" },
            ["길드 순위"] = new[] { "Guild Ranking", "ギルド順位", "公會排名", "Classificação da guilda" },
            ["길드 알림 · "] = new[] { "Guild Notice · ", "ギルド通知 · ", "公會通知 · ", "Aviso da guilda · " },
            ["길드 요청을 처리하고 있습니다."] = new[] { "Processing guild request.", "ギルドのリクエストを処理中です。", "正在處理公會請求。", "Processando solicitação da guilda." },
            ["길드 요청을 처리하지 못했습니다."] = new[] { "Failed to process guild request.", "ギルドのリクエストを処理できませんでした。", "無法處理公會請求。", "Não foi possível processar a solicitação da guilda." },
            ["길드 이름"] = new[] { "Guild Name", "ギルド名", "公會名稱", "Nome da guilda" },
            ["길드 이름 검색"] = new[] { "Search Guild Name", "ギルド名で検索", "搜尋公會名稱", "Buscar nome da guilda" },
            ["길드 이름은 2~12자의 한글, 영문, 숫자만 사용할 수 있습니다."] = new[] { "Guild names must be 2–12 characters using only Korean, English letters, or numbers.", "ギルド名はハングル・英字・数字のみ、2～12文字で入力してください。", "公會名稱須為2～12字，僅限韓文、英文字母與數字。", "O nome da guilda deve ter de 2 a 12 caracteres, usando apenas coreano, letras inglesas ou números." },
            ["길드 입장권 "] = new[] { "Guild Tickets ", "ギルド入場券 ", "公會入場券 ", "Ingressos da Guilda " },
            ["길드 입장권 {0} / 4"] = new[] { "Guild Tickets {0} / 4", "ギルド入場券 {0} / 4", "公會入場券 {0} / 4", "Ingressos da Guilda {0} / 4" },
            ["길드 입장권 —"] = new[] { "Guild Tickets —", "ギルド入場券 —", "公會入場券 —", "Ingressos da Guilda —" },
            ["길드 정보가 변경되었습니다. 다시 연결해 주세요."] = new[] { "Guild data has changed. Please reconnect.", "ギルド情報が変更されました。再接続してください。", "公會資訊已變更，請重新連線。", "Os dados da guilda mudaram. Reconecte-se." },
            ["길드 정보가 변경되었습니다. 다시 확인해 주세요."] = new[] { "Guild data has changed. Please check again.", "ギルド情報が変更されました。再確認してください。", "公會資訊已變更，請再次確認。", "Os dados da guilda mudaram. Verifique novamente." },
            ["길드 정보가 변경되었습니다. 새로고침해 주세요."] = new[] { "Guild data has changed. Please refresh.", "ギルド情報が変更されました。更新してください。", "公會資訊已變更，請重新整理。", "Os dados da guilda mudaram. Atualize." },
            ["길드 정보를 불러오고 있습니다."] = new[] { "Loading guild data.", "ギルド情報を読み込み中です。", "正在載入公會資訊。", "Carregando dados da guilda." },
            ["길드 정보를 확인하고 있습니다."] = new[] { "Checking guild data.", "ギルド情報を確認中です。", "正在確認公會資訊。", "Verificando dados da guilda." },
            ["길드 정보를 확인하지 못했습니다. 새로고침해 주세요."] = new[] { "Could not verify guild data. Please refresh.", "ギルド情報を確認できませんでした。更新してください。", "無法確認公會資訊，請重新整理。", "Não foi possível verificar os dados da guilda. Atualize." },
            ["길드 정보를 확인할 수 없습니다. 다시 연결해 주세요."] = new[] { "Cannot verify guild data. Please reconnect.", "ギルド情報を確認できません。再接続してください。", "無法確認公會資訊，請重新連線。", "Não foi possível verificar os dados da guilda. Reconecte-se." },
            ["길드 정원이 가득 찼습니다."] = new[] { "The guild is full.", "ギルドの定員に達しています。", "公會人數已滿。", "A guilda está cheia." },
            ["길드 주간 랭킹"] = new[] { "Weekly Guild Rankings", "ギルド週間ランキング", "公會每週排名", "Classificação semanal de guildas" },
            ["길드 진행을 확인하고 있습니다."] = new[] { "Checking guild progress.", "ギルドの進行状況を確認中です。", "正在確認公會進度。", "Verificando o progresso da guilda." },
            ["길드 채팅"] = new[] { "Guild Chat", "ギルドチャット", "公會聊天", "Chat da guilda" },
            ["월드"] = new[] { "World", "ワールド", "世界", "Mundo" },
            ["{0} 길드에 가입하시겠습니까?"] = new[] { "Join the guild {0}?", "ギルド「{0}」に加入しますか？", "要加入公會「{0}」嗎？", "Deseja entrar na guilda {0}?" },
            ["{0} 길드에 가입 신청하시겠습니까?"] = new[] { "Apply to join the guild {0}?", "ギルド「{0}」に加入申請しますか？", "要申請加入公會「{0}」嗎？", "Deseja solicitar entrada na guilda {0}?" },
            ["가입 신청 중입니다."] = new[] { "Your application is pending.", "加入申請中です。", "加入申請審核中。", "Sua solicitação está pendente." },
            ["길드 채팅 권한을 확인할 수 없습니다. 다시 연결해 주세요."] = new[] { "Cannot verify guild chat permission. Please reconnect.", "ギルドチャットの権限を確認できません。再接続してください。", "無法確認公會聊天權限，請重新連線。", "Não foi possível verificar a permissão do chat da guilda. Reconecte-se." },
            ["길드 채팅 권한이 변경되었습니다. 다시 연결해 주세요."] = new[] { "Guild chat permission has changed. Please reconnect.", "ギルドチャットの権限が変更されました。再接続してください。", "公會聊天權限已變更，請重新連線。", "A permissão do chat da guilda mudou. Reconecte-se." },
            ["길드 채팅을 연결하고 있습니다."] = new[] { "Connecting to guild chat.", "ギルドチャットに接続中です。", "正在連線至公會聊天。", "Conectando ao chat da guilda." },
            ["길드 채팅을 연결할 수 없습니다. 다시 연결해 주세요."] = new[] { "Cannot connect to guild chat. Please reconnect.", "ギルドチャットに接続できません。再接続してください。", "無法連線至公會聊天，請重新連線。", "Não foi possível conectar ao chat da guilda. Reconecte-se." },
            ["길드 코인"] = new[] { "Guild Coins", "ギルドコイン", "公會硬幣", "Moedas da Guilda" },
            ["길드 코인 "] = new[] { "Guild Coins ", "ギルドコイン ", "公會硬幣 ", "Moedas da Guilda " },
            ["길드 코인 {0}"] = new[] { "Guild Coins {0}", "ギルドコイン {0}", "公會硬幣 {0}", "Moedas da Guilda {0}" },
            ["길드 코인 {0}\n{1} 달성 보상"] = new[] { "Guild Coins {0}\nReward for reaching {1}", "ギルドコイン {0}\n{1}達成報酬", "公會硬幣 {0}\n{1}達成獎勵", "Moedas da Guilda {0}\nRecompensa por alcançar {1}" },
            ["길드 코인 {0} · {1}\n길드 레벨 {2}부터 구매 가능"] = new[] { "Guild Coins {0} · {1}\nAvailable from Guild Level {2}", "ギルドコイン {0} · {1}\nギルドレベル{2}から購入可能", "公會硬幣 {0} · {1}\n公會等級{2}起可購買", "Moedas da Guilda {0} · {1}\nDisponível a partir do nível {2} da guilda" },
            ["길드 코인 {0} 주간 보상을 받으시겠습니까?"] = new[] { "Claim the weekly reward of {0} Guild Coins?", "週間報酬のギルドコイン{0}を受け取りますか？", "領取每週獎勵{0}公會硬幣？", "Resgatar a recompensa semanal de {0} Moedas da Guilda?" },
            ["길드 코인 —"] = new[] { "Guild Coins —", "ギルドコイン —", "公會硬幣 —", "Moedas da Guilda —" },
            ["길드 코인이 부족합니다."] = new[] { "Not enough Guild Coins.", "ギルドコインが足りません。", "公會硬幣不足。", "Moedas da Guilda insuficientes." },
            ["길드 코인이 지급되었습니다."] = new[] { "Guild Coins have been awarded.", "ギルドコインが付与されました。", "已發放公會硬幣。", "As Moedas da Guilda foram concedidas." },
            ["길드 탈퇴"] = new[] { "Leave Guild", "ギルド脱退", "退出公會", "Sair da guilda" },
            ["길드 처리가 지연되고 있습니다. 잠시 후 다시 시도해 주세요."] = new[] { "Guild processing is delayed. Please try again shortly.", "ギルドの処理が遅れています。しばらくしてから再度お試しください。", "公會處理延遲，請稍後再試。", "O processamento da guilda está atrasado. Tente novamente em instantes." },
            ["길드 해산"] = new[] { "Disband Guild", "ギルド解散", "解散公會", "Dissolver guilda" },
            ["길드 협동 던전"] = new[] { "Guild Co-op Dungeon", "ギルド協力ダンジョン", "公會協作地城", "Masmorra cooperativa da guilda" },
            ["길드 활동"] = new[] { "Guild Activity", "ギルド活動", "公會活動", "Atividade da guilda" },
            ["길드가 Lv."] = new[] { "The guild is now Lv.", "ギルドがLv.", "公會已升至Lv.", "A guilda alcançou o Nv." },
            ["{0}님이 {1}을(를) 구매해 길드원에게 우편으로 선물을 보냈습니다."] = new[] { "{0} bought {1} and sent a gift to guild members by mail.", "{0}さんが{1}を購入し、ギルドメンバーにメールでプレゼントを送りました。", "{0} 購買了{1}，並透過信件贈送禮物給公會成員。", "{0} comprou {1} e enviou um presente aos membros da guilda por correio." },
            ["상품"] = new[] { "a product", "商品", "商品", "um produto" },
            ["일일 랭킹"] = new[] { "Daily Rank", "デイリーランク", "每日排行", "Ranking diário" },
            ["이벤트 일일 랭킹"] = new[] { "Event Daily Ranking", "イベントデイリーランキング", "活動每日排行", "Ranking diário do evento" },
            ["매일 UTC 00:00에 정산되며 보상은 우편으로 지급됩니다."] = new[] { "Settled daily at 00:00 UTC. Rewards are sent by mail.", "毎日UTC 00:00に集計され、報酬はメールで届きます。", "每日UTC 00:00結算，獎勵將透過信箱發放。", "Apuração diária às 00:00 UTC. As recompensas são enviadas por correio." },
            ["진행 중인 일일 랭킹이 없습니다."] = new[] { "No daily ranking is running.", "開催中のデイリーランキングはありません。", "目前沒有進行中的每日排行。", "Nenhum ranking diário em andamento." },
            ["순위 보상"] = new[] { "Rank rewards", "順位報酬", "排名獎勵", "Recompensas" },
            ["{0}위"] = new[] { "#{0}", "{0}位", "第{0}名", "{0}º" },
            ["이벤트 일일 랭킹 보상"] = new[] { "Event Daily Ranking Reward", "イベントデイリーランキング報酬", "活動每日排行獎勵", "Recompensa do ranking diário" },
            ["이벤트 일일 랭킹 순위 보상입니다. 7일 안에 받아 주세요."] = new[] { "Your event daily ranking reward. Claim it within 7 days.", "イベントデイリーランキングの報酬です。7日以内に受け取ってください。", "這是活動每日排行的獎勵，請在7天內領取。", "Sua recompensa do ranking diário. Resgate em até 7 dias." },
            ["길드 선물"] = new[] { "Guild Gift", "ギルドプレゼント", "公會禮物", "Presente da guilda" },
            ["길드원이 보낸 선물입니다. 7일 안에 받아 주세요."] = new[] { "A gift from a guild member. Claim it within 7 days.", "ギルドメンバーからのプレゼントです。7日以内に受け取ってください。", "這是公會成員送的禮物，請在7天內領取。", "Um presente de um membro da guilda. Resgate em até 7 dias." },
            ["길드가 Lv.{0}로 성장했습니다."] = new[] { "The guild reached Lv.{0}.", "ギルドがLv.{0}に成長しました。", "公會已升至Lv.{0}。", "A guilda alcançou o Nv.{0}." },
            ["길드가 창설되었습니다."] = new[] { "The guild has been created.", "ギルドが設立されました。", "公會已建立。", "A guilda foi criada." },
            ["길드가 해산되었습니다."] = new[] { "The guild has been disbanded.", "ギルドが解散されました。", "公會已解散。", "A guilda foi dissolvida." },
            ["길드는 현재 서버에 만들어집니다. 1차는 자유가입만 지원합니다."] = new[] { "The guild will be created on the current server. Only open membership is supported in phase 1.", "ギルドは現在のサーバーに作成されます。第1段階では自由加入のみ対応しています。", "公會將建立於目前伺服器。第1階段僅支援自由加入。", "A guilda será criada no servidor atual. Na fase 1, só há entrada livre." },
            ["길드를 찾을 수 없습니다."] = new[] { "Guild not found.", "ギルドが見つかりません。", "找不到公會。", "Guilda não encontrada." },
            ["길드를 탈퇴하면 12시간 동안 가입하거나 만들 수 없습니다. 탈퇴할까요?"] = new[] { "After leaving, you cannot join or create a guild for 12 hours. Leave the guild?", "脱退後12時間はギルドへの加入・作成ができません。脱退しますか？", "退出後12小時內無法加入或建立公會。確定退出？", "Após sair, você não poderá entrar em uma guilda nem criar uma por 12 horas. Sair da guilda?" },
            ["길드를 해산합니다. 길드 이름도 해제됩니다. 계속할까요?"] = new[] { "Disband the guild? Its name will also become available again. Continue?", "ギルドを解散します。ギルド名も再利用可能になります。続けますか？", "將解散公會，公會名稱也會釋出。是否繼續？", "A guilda será dissolvida e o nome ficará disponível novamente. Continuar?" },
            ["길드원"] = new[] { "Members", "ギルドメンバー", "公會成員", "Membros" },
            ["길드원 0/20"] = new[] { "Members 0/20", "メンバー 0/20", "成員 0/20", "Membros 0/20" },
            ["길드원 {0}/{1}"] = new[] { "Members {0}/{1}", "メンバー {0}/{1}", "成員 {0}/{1}", "Membros {0}/{1}" },
            ["길드원 기여"] = new[] { "Member Contribution", "メンバー貢献度", "成員貢獻", "Contribuição dos membros" },
            ["길드원 기여를 불러오고 있습니다."] = new[] { "Loading member contribution.", "メンバー貢献度を読み込み中です。", "正在載入成員貢獻。", "Carregando a contribuição dos membros." },
            ["길드원 기여를 새로고침해 주세요."] = new[] { "Please refresh member contribution.", "メンバー貢献度を更新してください。", "請重新整理成員貢獻。", "Atualize a contribuição dos membros." },
            ["길드원 정보가 변경되었습니다. 다시 확인해 주세요."] = new[] { "Member data has changed. Please check again.", "メンバー情報が変更されました。再確認してください。", "成員資訊已變更，請再次確認。", "Os dados dos membros mudaram. Verifique novamente." },
            ["길드원과 함께 세 보스를 공략하세요"] = new[] { "Take on three bosses with your guildmates", "ギルドメンバーと3体のボスに挑もう", "與公會成員一同挑戰三位首領", "Enfrente três chefes com os membros da guilda" },
            ["길드원에게 메시지 보내기"] = new[] { "Message your guild", "ギルドメンバーにメッセージ", "傳送訊息給公會成員", "Enviar mensagem à guilda" },
            ["길드원에게 첫 인사를 건네보세요."] = new[] { "Say hello to your guildmates.", "ギルドメンバーに挨拶してみましょう。", "向公會夥伴打聲招呼吧。", "Diga olá aos membros da guilda." },
            ["길드원이 아닙니다."] = new[] { "Not a guild member.", "ギルドメンバーではありません。", "並非公會成員。", "Não é membro da guilda." },
            ["길드원이 있는 동안에는 길드장이 탈퇴할 수 없습니다."] = new[] { "The guild leader cannot leave while other members remain.", "他のメンバーがいる間はギルド長は脱退できません。", "公會還有其他成員時，會長無法退出。", "O líder não pode sair enquanto houver outros membros na guilda." },
            ["길드장"] = new[] { "Guild Leader", "ギルド長", "會長", "Líder da guilda" },
            ["길드장이 7일 이상 접속하지 않아 {0}님에게 자동 위임되었습니다."] = new[] { "The guild leader was offline for at least 7 days, so leadership automatically transferred to {0}.", "ギルド長が7日以上ログインしていないため、{0}さんに自動で引き継がれました。", "會長已有7天以上未登入，會長職位已自動轉讓給{0}。", "O líder ficou sem entrar por 7 dias ou mais, então a liderança foi transferida automaticamente para {0}." },
            ["나"] = new[] { "Me", "自分", "我", "Eu" },
            ["내 가입 신청 0"] = new[] { "My Applications 0", "自分の加入申請 0", "我的加入申請 0", "Minhas solicitações 0" },
            ["내 가입 신청 {0}"] = new[] { "My Applications {0}", "自分の加入申請 {0}", "我的加入申請 {0}", "Minhas solicitações {0}" },
            ["내 기여 기록 없음"] = new[] { "No Contribution Record", "自分の貢献記録なし", "尚無個人貢獻記錄", "Sem registro de contribuição" },
            ["내 길드 기록 없음"] = new[] { "No Guild Record", "自分のギルド記録なし", "尚無個人公會記錄", "Sem registro de guilda" },
            ["내 주간 보상 · "] = new[] { "My Weekly Reward · ", "自分の週間報酬 · ", "我的每週獎勵 · ", "Minha recompensa semanal · " },
            ["내 주간 보상 · {0}위 · 길드 코인 {1}"] = new[] { "My Weekly Reward · Rank {0} · Guild Coins {1}", "自分の週間報酬 · {0}位 · ギルドコイン {1}", "我的每週獎勵 · 第{0}名 · 公會硬幣 {1}", "Minha recompensa semanal · Posição {0} · Moedas da Guilda {1}" },
            ["누적 EXP {0} / {1}"] = new[] { "Total EXP {0} / {1}", "累計EXP {0} / {1}", "累積EXP {0} / {1}", "EXP total {0} / {1}" },
            ["누적 EXP —"] = new[] { "Total EXP —", "累計EXP —", "累積EXP —", "EXP total —" },
            ["닉네임"] = new[] { "Nickname", "ニックネーム", "暱稱", "Apelido" },
            ["님에게 길드장을 위임했습니다."] = new[] { ": now guild leader.", "さんにギルド長を譲りました。", "已接任會長。", ": recebeu a liderança da guilda." },
            ["님에게 길드장이 자동 위임되었습니다."] = new[] { ": automatically appointed guild leader.", "さんにギルド長が自動で引き継がれました。", "已自動接任會長。", ": recebeu automaticamente a liderança da guilda." },
            ["님의 직책이 변경되었습니다."] = new[] { "'s role has changed.", "さんの役職が変更されました。", "的職位已變更。", ": cargo alterado." },
            ["님이 가입했습니다."] = new[] { ": joined.", "さんが加入しました。", "已加入。", ": entrou." },
            ["님이 추방되었습니다."] = new[] { ": kicked.", "さんが追放されました。", "已被踢出。", ": expulso." },
            ["님이 탈퇴했습니다."] = new[] { ": left.", "さんが脱退しました。", "已退出。", ": saiu." },
            ["다시 연결"] = new[] { "Reconnect", "再接続", "重新連線", "Reconectar" },
            ["단계 · 협동 보스"] = new[] { "(Stage) · Co-op Boss", "段階 · 協力ボス", "階段 · 協作首領", "(Etapa) · Chefe cooperativo" },
            ["닫기"] = new[] { "Close", "閉じる", "關閉", "Fechar" },
            ["대기 중인 가입 신청이 없습니다."] = new[] { "No pending applications.", "承認待ちの加入申請はありません。", "沒有待審核的加入申請。", "Nenhuma solicitação pendente." },
            ["더 보기"] = new[] { "View More", "もっと見る", "查看更多", "Ver mais" },
            ["던전 클리어"] = new[] { "Clear Dungeons", "ダンジョンクリア", "通關地城", "Concluir masmorras" },
            ["덮어쓰기"] = new[] { "Overwrite", "上書き", "覆寫", "Substituir" },
            ["등급 · "] = new[] { "(Grade) · ", "等級 · ", "階級 · ", "(Grau) · " },
            ["등록된 공지가 없습니다."] = new[] { "No notices posted.", "お知らせはありません。", "尚無公告。", "Nenhum aviso publicado." },
            ["랭킹 정보를 검증하지 못했습니다. 새로고침해 주세요."] = new[] { "Failed to validate ranking data. Please refresh.", "ランキング情報を検証できませんでした。更新してください。", "無法驗證排名資訊，請重新整理。", "Não foi possível validar os dados de classificação. Atualize." },
            ["랭킹을 불러오지 못했습니다. 새로고침해 주세요."] = new[] { "Failed to load rankings. Please refresh.", "ランキングを読み込めませんでした。更新してください。", "無法載入排名，請重新整理。", "Não foi possível carregar a classificação. Atualize." },
            ["랭킹을 확인하고 있습니다."] = new[] { "Checking rankings.", "ランキングを確認中です。", "正在確認排名。", "Verificando a classificação." },
            ["레벨 부족"] = new[] { "Level Too Low", "レベル不足", "等級不足", "Nível insuficiente" },
            ["로 성장했습니다."] = new[] { "!", "に成長しました。", "了。", "!" },
            ["만"] = new[] { "×10^4", "万", "萬", "×10^4" },
            ["만들기"] = new[] { "Create", "作成", "建立", "Criar" },
            ["만료 결과를 저장하지 못했습니다."] = new[] { "Failed to save the expiry result.", "期限切れの結果を保存できませんでした。", "無法儲存到期結果。", "Não foi possível salvar o resultado de expiração." },
            ["매일 UTC 00:00 초기화"] = new[] { "Resets daily at UTC 00:00", "毎日UTC 00:00にリセット", "每日UTC 00:00重置", "Reinicia diariamente às 00:00 UTC" },
            ["매일 입장권 2장 충전 (최대 4장)  ·  전투 120초\n종료 즉시 기여도 반영  ·  사용한 입장권은 반환되지 않습니다"] = new[] { "2 tickets replenished daily (max 4)  ·  120-second battles\nContribution applied immediately on finish  ·  Used tickets are not refunded", "毎日入場券2枚補充（最大4枚）  ·  戦闘120秒\n終了時に即座に貢献度を反映  ·  使用した入場券は返却されません", "每日補充2張入場券（上限4張）  ·  戰鬥120秒\n結束時立即計入貢獻度  ·  已使用的入場券不會退還", "2 ingressos repostos por dia (máx. 4)  ·  Batalhas de 120 segundos\nContribuição aplicada ao terminar  ·  Ingressos usados não são devolvidos" },
            ["매일 초기화되는 길드 미션"] = new[] { "Guild missions reset daily", "毎日リセットされるギルドミッション", "每日重置的公會任務", "Missões da guilda reiniciadas diariamente" },
            ["메시지는 1~40자, 최대 160바이트로 입력해 주세요."] = new[] { "Messages must be 1–40 characters and no more than 160 bytes.", "メッセージは1～40文字、最大160バイトで入力してください。", "訊息須為1～40字，最多160位元組。", "As mensagens devem ter de 1 a 40 caracteres e no máximo 160 bytes." },
            ["명"] = new[] { "(members)", "人", "人", "(membros)" },
            ["모든 단계 공략 완료"] = new[] { "All Stages Cleared", "全段階攻略完了", "所有階段攻略完成", "Todas as etapas concluídas" },
            ["목걸이 소환"] = new[] { "Summon Necklaces", "ネックレス召喚", "召喚項鍊", "Invocar colares" },
            ["무기 소환"] = new[] { "Summon Weapons", "武器召喚", "召喚武器", "Invocar armas" },
            ["미션 · 상점"] = new[] { "Missions · Shop", "ミッション · ショップ", "任務 · 商店", "Missões · Loja" },
            ["미션 목표를 달성한 뒤 받아 주세요."] = new[] { "Complete the mission objective before claiming.", "ミッション目標を達成してから受け取ってください。", "請達成任務目標後再領取。", "Conclua o objetivo da missão antes de resgatar." },
            ["미션 보상을 받았습니다."] = new[] { "Mission reward claimed.", "ミッション報酬を受け取りました。", "已領取任務獎勵。", "Recompensa da missão resgatada." },
            ["받을 수 있는 보상을 확인하고 있습니다."] = new[] { "Checking available rewards.", "受け取れる報酬を確認中です。", "正在確認可領取獎勵。", "Verificando recompensas disponíveis." },
            ["받을 수 있는 보상이 없습니다.\n길드 공략에 참여해 보상을 획득하세요."] = new[] { "No rewards available.\nJoin guild battles to earn rewards.", "受け取れる報酬はありません。\nギルド攻略に参加して報酬を獲得しましょう。", "沒有可領取的獎勵。\n參與公會攻略以獲得獎勵。", "Nenhuma recompensa disponível.\nParticipe das batalhas da guilda para ganhar recompensas." },
            ["방어 던전 입장권"] = new[] { "Defense Dungeon Ticket", "防衛ダンジョン入場券", "防禦地城入場券", "Ingresso da Masmorra de Defesa" },
            ["변경된 내용이 없습니다."] = new[] { "No changes made.", "変更はありません。", "沒有變更。", "Nenhuma alteração feita." },
            ["보물 던전 입장권"] = new[] { "Treasure Dungeon Ticket", "宝物ダンジョン入場券", "寶物地城入場券", "Ingresso da Masmorra do Tesouro" },
            ["보상 받기"] = new[] { "Claim Reward", "報酬を受け取る", "領取獎勵", "Resgatar recompensa" },
            ["보상 우편을 준비하고 있습니다. 잠시 후 다시 시도해 주세요."] = new[] { "Preparing reward mail. Please try again shortly.", "報酬メールを準備中です。しばらくしてから再試行してください。", "正在準備獎勵郵件，請稍後再試。", "Preparando a mensagem de recompensa. Tente novamente em instantes." },
            ["보상 재화: 길드 코인\n\n"] = new[] { "Reward Currency: Guild Coins\n\n", "報酬通貨：ギルドコイン\n\n", "獎勵貨幣：公會硬幣\n\n", "Moeda da recompensa: Moedas da Guilda\n\n" },
            ["보스 3마리  ·  전투 제한 2분\n단계 달성 보상  길드 코인 "] = new[] { "3 Bosses  ·  2-Minute Time Limit\nStage Reward  Guild Coins ", "ボス3体  ·  制限時間2分\n段階達成報酬  ギルドコイン ", "3位首領  ·  戰鬥限時2分鐘\n階段達成獎勵  公會硬幣 ", "3 chefes  ·  Limite de 2 minutos\nRecompensa de etapa  Moedas da Guilda " },
            ["보스 3마리 · 전투 제한 2분\n단계 달성 보상 길드 코인 {0}"] = new[] { "3 Bosses · 2-Minute Time Limit\nStage Reward: Guild Coins {0}", "ボス3体 · 制限時間2分\n段階達成報酬 ギルドコイン {0}", "3位首領 · 戰鬥限時2分鐘\n階段達成獎勵 公會硬幣 {0}", "3 chefes · Limite de 2 minutos\nRecompensa de etapa: Moedas da Guilda {0}" },
            ["보스 복구 기록을 읽을 수 없습니다. 고객지원에 문의해 주세요."] = new[] { "Cannot read the boss recovery record. Please contact support.", "ボスの復旧記録を読み取れません。サポートにお問い合わせください。", "無法讀取首領復原記錄，請聯絡客服。", "Não foi possível ler o registro de recuperação do chefe. Contate o suporte." },
            ["보스 정보를 검증하지 못했습니다. 다시 불러와 주세요."] = new[] { "Failed to validate boss data. Please reload.", "ボス情報を検証できませんでした。再読み込みしてください。", "無法驗證首領資訊，請重新載入。", "Não foi possível validar os dados do chefe. Recarregue." },
            ["보스 정보를 불러오지 못했습니다."] = new[] { "Failed to load boss data.", "ボス情報を読み込めませんでした。", "無法載入首領資訊。", "Não foi possível carregar os dados do chefe." },
            ["자동 결과 확인 중"] = new[] { "Checking result automatically", "結果を自動確認中", "自動確認結果中", "Verificando o resultado automaticamente" },
            ["결과를 자동으로 제출하고 있습니다.\n지금 복귀해도 결과는 반영됩니다."] = new[] { "Submitting the result automatically.\nYou can return now; it will still count.", "結果を自動で送信しています。\n今戻っても結果は反映されます。", "正在自動提交結果。\n現在返回也會反映結果。", "Enviando o resultado automaticamente.\nVocê pode voltar agora; ele ainda será contabilizado." },
            ["이번 전투는 기록되지 않았습니다."] = new[] { "This battle was not recorded.", "今回の戦闘は記録されませんでした。", "本次戰鬥未被記錄。", "Esta batalha não foi registrada." },
            ["입장 결과를 확인하고 있습니다. 입장권은 추가로 사용되지 않습니다."] = new[] { "Checking the entry result. No additional ticket will be used.", "入場結果を確認しています。入場券が追加で消費されることはありません。", "正在確認入場結果，不會額外消耗入場券。", "Verificando o resultado da entrada. Nenhum ingresso adicional será usado." },
            ["입장 확인을 중단했습니다. 요청 결과는 결과 확인에서 확인해 주세요."] = new[] { "Entry check stopped. Use Check Result to see the outcome.", "入場確認を中断しました。結果確認からリクエスト結果をご確認ください。", "已中斷入場確認，請透過確認結果查看請求結果。", "A verificação de entrada foi interrompida. Use Verificar resultado para ver o desfecho." },
            ["자동 결과 확인을 잠시 멈췄습니다. 결과 확인을 누르면 저장한 같은 요청을 다시 확인합니다."] = new[] { "Automatic checking paused. Tap Check Result to recheck the same saved request.", "自動確認を一時停止しました。結果確認を押すと保存済みの同じリクエストを再確認します。", "已暫停自動確認。按下確認結果可重新確認已儲存的相同請求。", "A verificação automática foi pausada. Toque em Verificar resultado para reconferir a mesma solicitação salva." },
            ["전투 결과를 서버에서 확인하고 있습니다. 자동으로 다시 확인합니다."] = new[] { "The server is checking the battle result. It will recheck automatically.", "サーバーで戦闘結果を確認しています。自動で再確認します。", "伺服器正在確認戰鬥結果，將自動重新確認。", "O servidor está verificando o resultado da batalha. A verificação será repetida automaticamente." },
            ["전투 중 단계가 바뀌어 이번 전투는 기록되지 않았습니다."] = new[] { "The stage changed during battle, so this battle was not recorded.", "戦闘中に段階が変わったため、今回の戦闘は記録されませんでした。", "戰鬥中階段已變更，本次戰鬥未被記錄。", "O estágio mudou durante a batalha, então ela não foi registrada." },
            ["구매 정보를 저장하고 있습니다. 잠시 후 다시 확인해 주세요."] = new[] { "Saving your purchase. Please check again shortly.", "購入情報を保存しています。しばらくしてからご確認ください。", "正在儲存購買資訊，請稍後再確認。", "Salvando sua compra. Confira novamente em instantes." },
            ["길드 코인 정보를 옮기고 있습니다. 잠시 후 다시 확인해 주세요."] = new[] { "Moving your guild coins. Please check again shortly.", "ギルドコイン情報を移行しています。しばらくしてからご確認ください。", "正在轉移公會硬幣資訊，請稍後再確認。", "Transferindo suas moedas da guilda. Confira novamente em instantes." },
            ["정보가 갱신되었습니다. 상품을 확인한 뒤 다시 구매해 주세요."] = new[] { "Information was updated. Check the item and buy again.", "情報が更新されました。商品を確認してから再度購入してください。", "資訊已更新，請確認商品後再次購買。", "As informações foram atualizadas. Confira o item e compre novamente." },
            ["보스 정보와 전투 준비 상태를 확인해 주세요."] = new[] { "Please check the boss data and battle readiness.", "ボス情報と戦闘準備状況を確認してください。", "請確認首領資訊與戰鬥準備狀態。", "Confira os dados do chefe e o estado de preparação da batalha." },
            ["보스에 기여하면 순위가 표시됩니다."] = new[] { "Your rank appears after contributing against the boss.", "ボス戦に貢献すると順位が表示されます。", "對首領戰做出貢獻後會顯示排名。", "Sua posição aparece após contribuir na batalha contra o chefe." },
            ["복구 결과를 검증하지 못했습니다. 다시 확인해 주세요."] = new[] { "Failed to validate the recovered result. Please check again.", "復旧結果を検証できませんでした。再確認してください。", "無法驗證復原結果，請再次確認。", "Não foi possível validar o resultado recuperado. Verifique novamente." },
            ["복구 요청 결과를 확인하지 못했습니다."] = new[] { "Could not verify the recovery request result.", "復旧リクエストの結果を確認できませんでした。", "無法確認復原請求結果。", "Não foi possível verificar o resultado da solicitação de recuperação." },
            ["복구한 전투는 재실행하지 않습니다. 저장된 결과가 없다면 중단 처리하거나 만료를 기다려 주세요."] = new[] { "Recovered battles are not replayed. If no saved result exists, mark the battle as interrupted or wait for it to expire.", "復旧した戦闘は再実行されません。保存済みの結果がない場合は中断処理をするか、期限切れをお待ちください。", "復原的戰鬥不會重新執行。若無已儲存結果，請將戰鬥標記為中斷或等待到期。", "Batalhas recuperadas não são repetidas. Se não houver resultado salvo, marque a batalha como interrompida ou aguarde a expiração." },
            ["복구할 전투 결과가 없습니다. 기여도 0으로 중단 처리하시겠습니까?\n전투를 다시 실행하거나 입장권을 반환하지 않습니다."] = new[] { "No battle result to recover. Mark the battle as interrupted with 0 contribution?\nThe battle will not be replayed and the ticket will not be refunded.", "復旧できる戦闘結果がありません。貢献度0で中断処理しますか？\n戦闘の再実行や入場券の返却は行われません。", "沒有可復原的戰鬥結果。是否以貢獻度0標記為中斷？\n不會重新執行戰鬥，也不會退還入場券。", "Não há resultado de batalha para recuperar. Marcar como interrompida com 0 de contribuição?\nA batalha não será repetida e o ingresso não será devolvido." },
            ["부길드장"] = new[] { "Deputy Leader", "副ギルド長", "副會長", "Vice-líder" },
            ["부길드장 임명"] = new[] { "Appoint Deputy Leader", "副ギルド長に任命", "任命副會長", "Nomear vice-líder" },
            ["부길드장 해임"] = new[] { "Remove Deputy Leader", "副ギルド長を解任", "解除副會長", "Destituir vice-líder" },
            ["길드 레벨이 부족해 아직 고를 수 없는 엠블럼입니다."] = new[] { "Your guild level is too low for this emblem.", "ギルドレベルが足りず、このエンブレムはまだ選べません。", "公會等級不足，暫時無法選擇此徽章。", "O nível da guilda ainda é baixo demais para este emblema." },
            ["Lv.{0} 해금"] = new[] { "Unlocks at Lv.{0}", "Lv.{0}で解放", "Lv.{0}解鎖", "Libera no Nv.{0}" },
            ["부길드장은 최대 2명까지 임명할 수 있습니다."] = new[] { "You can appoint up to 2 deputy leaders.", "副ギルド長は最大2人まで任命できます。", "最多可任命2位副會長。", "Você pode nomear até 2 vice-líderes." },
            ["부적절한 닉네임 신고"] = new[] { "Report inappropriate nickname", "不適切な名前を通報", "檢舉不當暱稱", "Denunciar apelido impróprio" },
            ["부적절한 언어 신고"] = new[] { "Report inappropriate language", "不適切な言葉を通報", "檢舉不當言語", "Denunciar linguagem imprópria" },
            ["부터 구매 가능"] = new[] { "+ to purchase", "から購入可能", "起可購買", "+ para comprar" },
            ["비정상 이용 의심 신고"] = new[] { "Report suspected abuse", "不正利用の疑いを通報", "檢舉疑似異常行為", "Denunciar suspeita de abuso" },
            ["사용할 수 없는 단어가 포함되어 있습니다."] = new[] { "Contains a prohibited word.", "使用できない単語が含まれています。", "含有禁止使用的詞語。", "Contém uma palavra proibida." },
            ["사용할 수 없는 표현이 포함되어 있습니다."] = new[] { "Contains a prohibited expression.", "使用できない表現が含まれています。", "含有禁止使用的表達。", "Contém uma expressão proibida." },
            ["상품 또는 보상 기간이 바뀌었습니다. 새로고침 후 확인해 주세요."] = new[] { "The item or reward period has changed. Refresh and check again.", "商品または報酬期間が変更されました。更新して確認してください。", "商品或獎勵期間已變更，請重新整理後確認。", "O item ou o período de recompensa mudou. Atualize e confira novamente." },
            ["새 보스 전투가 닫혀 있습니다. 기존 결과와 보상은 확인할 수 있습니다."] = new[] { "New boss battles are closed. Existing results and rewards are still available.", "新しいボス戦は受け付けていません。過去の結果と報酬は確認できます。", "目前無法開始新的首領戰，仍可查看既有結果與獎勵。", "Novas batalhas contra chefes estão fechadas. Resultados e recompensas existentes ainda podem ser consultados." },
            ["새로고침"] = new[] { "Refresh", "更新", "重新整理", "Atualizar" },
            ["새로고침 후 이용해 주세요."] = new[] { "Please refresh before proceeding.", "更新してからご利用ください。", "請重新整理後再使用。", "Atualize antes de continuar." },
            ["서버 정보를 확인할 수 없습니다. 잠시 후 다시 시도해 주세요."] = new[] { "Cannot verify server data. Please try again shortly.", "サーバー情報を確認できません。しばらくしてから再試行してください。", "無法確認伺服器資訊，請稍後再試。", "Não foi possível verificar os dados do servidor. Tente novamente em instantes." },
            ["서버가 변경되어 길드에 가입할 수 없습니다."] = new[] { "The server has changed, so you cannot join the guild.", "サーバーが変更されたため、ギルドに加入できません。", "伺服器已變更，無法加入公會。", "O servidor mudou, por isso não é possível entrar na guilda." },
            ["서버에 반영된 결과를 확인했습니다."] = new[] { "Confirmed the result applied on the server.", "サーバーに反映された結果を確認しました。", "已確認伺服器套用的結果。", "O resultado aplicado no servidor foi confirmado." },
            ["설정"] = new[] { "Settings", "設定", "設定", "Configurações" },
            ["성장 스탯 강화"] = new[] { "Upgrade Growth Stats", "成長ステータス強化", "強化成長屬性", "Melhorar atributos de crescimento" },
            ["성장 아이템"] = new[] { "Growth Items", "成長アイテム", "成長道具", "Itens de crescimento" },
            ["세 보스를 함께 공략하세요"] = new[] { "Take on three bosses together", "3体のボスに一緒に挑もう", "一同挑戰三位首領", "Enfrentem três chefes juntos" },
            ["수령 완료"] = new[] { "Claimed", "受取済み", "已領取", "Resgatado" },
            ["수령 중"] = new[] { "Claiming…", "受取中…", "領取中…", "Resgatando…" },
            ["순위 보상"] = new[] { "Ranking Rewards", "順位報酬", "排名獎勵", "Recompensas de classificação" },
            ["순위 보상 보기"] = new[] { "View Ranking Rewards", "順位報酬を見る", "查看排名獎勵", "Ver recompensas de classificação" },
            ["스킬 강화석"] = new[] { "Skill Enhancement Stone", "スキル強化石", "技能強化石", "Pedra de aprimoramento de habilidade" },
            ["스킬 던전 입장권"] = new[] { "Skill Dungeon Ticket", "スキルダンジョン入場券", "技能地城入場券", "Ingresso da Masmorra de Habilidades" },
            ["스킬 소환"] = new[] { "Summon Skills", "スキル召喚", "召喚技能", "Invocar habilidades" },
            ["스킬 제작 재료"] = new[] { "Skill Crafting Materials", "スキル製作素材", "技能製作材料", "Materiais de criação de habilidades" },
            ["승인"] = new[] { "Approve", "承認", "批准", "Aprovar" },
            ["승인 후 가입"] = new[] { "Approval Required", "承認制", "審核加入", "Entrada por aprovação" },
            ["승인 후 가입으로 바꾸면 길드장·부길드장이 가입 신청을 승인해야 합니다."] = new[] { "With approval required, the guild leader or a deputy must approve join requests.", "承認制に変更すると、ギルド長または副ギルド長による加入申請の承認が必要になります。", "改為審核加入後，須由會長或副會長批准加入申請。", "Com entrada por aprovação, o líder ou um vice-líder deve aprovar as solicitações." },
            ["승인 후 가입할 수 있는 길드입니다. 가입 신청을 보내 주세요."] = new[] { "This guild requires approval to join. Please send an application.", "このギルドへの加入には承認が必要です。加入申請を送ってください。", "此公會須經審核才能加入，請送出加入申請。", "Esta guilda exige aprovação para entrar. Envie uma solicitação." },
            ["신고를 접수했습니다."] = new[] { "Report received.", "通報を受け付けました。", "已受理檢舉。", "Denúncia recebida." },
            ["신청"] = new[] { "Apply", "申請", "申請", "Solicitar" },
            ["신청 중"] = new[] { "Pending", "申請中", "申請中", "Pendente" },
            ["신청 취소"] = new[] { "Cancel Application", "申請取消", "取消申請", "Cancelar solicitação" },
            ["아직 길드가 없어요"] = new[] { "No Guild Yet", "まだギルドがありません", "尚未加入公會", "Ainda sem guilda" },
            ["앱을 최신 버전으로 업데이트해 주세요."] = new[] { "Please update the app to the latest version.", "アプリを最新バージョンに更新してください。", "請將應用程式更新至最新版本。", "Atualize o aplicativo para a versão mais recente." },
            ["양"] = new[] { "×10^28", "穣", "穰", "×10^28" },
            ["억"] = new[] { "×10^8", "億", "億", "×10^8" },
            ["엠블럼"] = new[] { "Emblem", "エンブレム", "徽章", "Emblema" },
            ["연결 상태를 확인한 뒤 다시 시도해 주세요."] = new[] { "Check your connection and try again.", "接続状態を確認してから再試行してください。", "請確認連線狀態後再試。", "Confira sua conexão e tente novamente." },
            ["연결 오류"] = new[] { "Connection Error", "接続エラー", "連線錯誤", "Erro de conexão" },
            ["오늘 "] = new[] { "Today ", "本日 ", "今日 ", "Hoje " },
            ["오늘 EXP 상한은 첫 획득 시 정해집니다."] = new[] { "Today's EXP cap is set when you first earn EXP.", "本日のEXP上限は最初の獲得時に決まります。", "今日EXP上限會在首次獲得EXP時決定。", "O limite de EXP de hoje é definido no primeiro ganho de EXP." },
            ["오늘 {0} / 4회 · 이번 주 {1} / 16회 참여"] = new[] { "Today {0} / 4 · This Week {1} / 16 participations", "本日 {0} / 4回 · 今週 {1} / 16回参加", "今日 {0} / 4次 · 本週 {1} / 16次參與", "Hoje {0} / 4 · Nesta semana {1} / 16 participações" },
            ["오늘 길드 EXP {0} / {1}"] = new[] { "Guild EXP Today {0} / {1}", "本日のギルドEXP {0} / {1}", "今日公會EXP {0} / {1}", "EXP da Guilda hoje {0} / {1}" },
            ["오늘 길드 EXP 상한에 도달했습니다. 출석 보상은 지급되지 않았습니다."] = new[] { "Today's Guild EXP cap has been reached. No check-in reward was granted.", "本日のギルドEXP上限に達しました。出席報酬は付与されませんでした。", "已達今日公會EXP上限，未發放簽到獎勵。", "O limite de EXP da Guilda de hoje foi atingido. A recompensa de presença não foi concedida." },
            ["오늘 출석을 완료했습니다. (UTC 0시 초기화)"] = new[] { "Checked in today. (Resets at 00:00 UTC)", "本日の出席が完了しました。（UTC 0時リセット）", "今日已簽到。（UTC 0時重置）", "Presença de hoje registrada. (Reinicia às 0h UTC)" },
            ["오늘 획득 EXP {0} / {1}"] = new[] { "EXP Earned Today {0} / {1}", "本日の獲得EXP {0} / {1}", "今日獲得EXP {0} / {1}", "EXP obtida hoje {0} / {1}" },
            ["오늘은 이미 출석했습니다."] = new[] { "You have already checked in today.", "本日は出席済みです。", "今日已簽到。", "Você já registrou presença hoje." },
            ["오늘의 길드 EXP 한도에 도달했습니다."] = new[] { "Today's Guild EXP limit has been reached.", "本日のギルドEXP上限に達しました。", "已達今日公會EXP上限。", "O limite de EXP da Guilda de hoje foi atingido." },
            ["요청 결과가 아직 확인되지 않았습니다. 결과 확인을 눌러 같은 요청을 확인하세요."] = new[] { "The request result is still unconfirmed. Tap Check Result to check the same request.", "リクエストの結果はまだ確認できていません。「結果を確認」を押して同じリクエストを確認してください。", "請求結果尚未確認。請點擊「確認結果」以確認同一個請求。", "O resultado da solicitação ainda não foi confirmado. Toque em Verificar resultado para consultar a mesma solicitação." },
            ["요청 결과를 확인하고 있습니다."] = new[] { "Checking the request result.", "リクエスト結果を確認中です。", "正在確認請求結果。", "Verificando o resultado da solicitação." },
            ["요청 결과를 확인하지 못했습니다. 이전 요청 확인을 눌러 주세요."] = new[] { "Could not verify the request result. Tap Check Previous Request.", "リクエスト結果を確認できませんでした。「前のリクエストを確認」を押してください。", "無法確認請求結果。請點擊「確認先前請求」。", "Não foi possível verificar o resultado. Toque em Verificar solicitação anterior." },
            ["요청 결과를 확인했습니다."] = new[] { "Request result confirmed.", "リクエスト結果を確認しました。", "已確認請求結果。", "Resultado da solicitação confirmado." },
            ["요청을 전송하지 못했습니다. 새로고침 후 다시 시도해 주세요."] = new[] { "Failed to send the request. Refresh and try again.", "リクエストを送信できませんでした。更新してから再試行してください。", "無法送出請求，請重新整理後再試。", "Não foi possível enviar a solicitação. Atualize e tente novamente." },
            ["요청을 처리하지 못했습니다. 길드 정보를 새로고침해 주세요."] = new[] { "Failed to process the request. Please refresh guild data.", "リクエストを処理できませんでした。ギルド情報を更新してください。", "無法處理請求，請重新整理公會資訊。", "Não foi possível processar a solicitação. Atualize os dados da guilda." },
            ["요청을 처리하지 못했습니다. 다시 확인해 주세요."] = new[] { "Failed to process the request. Please check again.", "リクエストを処理できませんでした。再確認してください。", "無法處理請求，請再次確認。", "Não foi possível processar a solicitação. Verifique novamente." },
            ["월간"] = new[] { "Monthly", "月間", "每月", "Mensal" },
            ["위"] = new[] { "(rank)", "位", "名", "º" },
            ["위 · 길드 코인 "] = new[] { "(rank) · Guild Coins ", "位 · ギルドコイン ", "名 · 公會硬幣 ", "º · Moedas da Guilda " },
            ["위임"] = new[] { "Transfer Leadership", "譲渡", "轉讓", "Transferir liderança" },
            ["으로 구매하시겠습니까?"] = new[] { "—purchase?", "で購入しますか？", "購買嗎？", "—comprar?" },
            ["응답을 확인하지 못했습니다. 요청 확인으로 같은 요청의 결과를 확인해 주세요."] = new[] { "Could not verify the response. Use Check Request to check the result of the same request.", "応答を確認できませんでした。「リクエストを確認」で同じリクエストの結果を確認してください。", "無法確認回應。請使用「確認請求」查看同一個請求的結果。", "Não foi possível verificar a resposta. Use Verificar solicitação para consultar o resultado da mesma solicitação." },
            ["이 계정은 길드를 이용할 수 없습니다."] = new[] { "This account cannot use guild features.", "このアカウントではギルドを利用できません。", "此帳號無法使用公會功能。", "Esta conta não pode usar as funções de guilda." },
            ["이 길드의 가입 신청이 가득 찼습니다."] = new[] { "This guild's application queue is full.", "このギルドの加入申請数が上限に達しています。", "此公會的加入申請已滿。", "A fila de solicitações desta guilda está cheia." },
            ["이 메시지는 더 이상 신고할 수 없습니다."] = new[] { "This message can no longer be reported.", "このメッセージはもう通報できません。", "此訊息已無法檢舉。", "Esta mensagem não pode mais ser denunciada." },
            ["이미 가입 신청한 길드입니다."] = new[] { "You have already applied to this guild.", "このギルドには申請済みです。", "已向此公會提出加入申請。", "Você já solicitou entrada nesta guilda." },
            ["이미 길드에 가입되어 있습니다."] = new[] { "You are already in a guild.", "すでにギルドに加入しています。", "已加入公會。", "Você já está em uma guilda." },
            ["이미 받은 미션 보상입니다."] = new[] { "This mission reward has already been claimed.", "このミッション報酬は受取済みです。", "此任務獎勵已領取。", "Esta recompensa de missão já foi resgatada." },
            ["이미 사용 중인 길드 이름입니다."] = new[] { "This guild name is already in use.", "このギルド名は使用されています。", "此公會名稱已被使用。", "Este nome de guilda já está em uso." },
            ["이미 수령한 보상입니다. 서버 지급 상태를 확인했습니다."] = new[] { "This reward has already been claimed. Its delivery status was confirmed on the server.", "この報酬は受取済みです。サーバーの付与状態を確認しました。", "此獎勵已領取，已確認伺服器發放狀態。", "Esta recompensa já foi resgatada. O status de entrega foi confirmado no servidor." },
            ["이번 기간의 구매 한도를 모두 사용했습니다."] = new[] { "You have reached the purchase limit for this period.", "今期の購入上限に達しています。", "已達本期購買上限。", "Você atingiu o limite de compras deste período." },
            ["이번 주"] = new[] { "This Week", "今週", "本週", "Nesta semana" },
            ["이번 주 "] = new[] { "This Week ", "今週 ", "本週 ", "Nesta semana " },
            ["이번 주 {0} / 30단계 달성\n누적 기여도 {1}"] = new[] { "This Week {0} / 30 stages cleared\nTotal Contribution {1}", "今週 {0} / 30段階達成\n累計貢献度 {1}", "本週 {0} / 30階段達成\n累積貢獻度 {1}", "Nesta semana {0} / 30 etapas concluídas\nContribuição total {1}" },
            ["이번 주 길드원 기여"] = new[] { "This Week's Member Contribution", "今週のメンバー貢献度", "本週成員貢獻", "Contribuição dos membros nesta semana" },
            ["이번 주 길드원 기여를 확인해 주세요."] = new[] { "Please check this week's member contribution.", "今週のメンバー貢献度を確認してください。", "請查看本週成員貢獻。", "Confira a contribuição dos membros nesta semana." },
            ["이번 주 누적 기여도를 기준으로 표시합니다."] = new[] { "Based on total contribution this week.", "今週の累計貢献度を基準に表示します。", "以本週累積貢獻度為準顯示。", "Exibido com base na contribuição total desta semana." },
            ["이번 주 미참여"] = new[] { "No Participation This Week", "今週は未参加", "本週未參與", "Sem participação nesta semana" },
            ["이번 주 보스 피해"] = new[] { "Boss Damage This Week", "今週のボスダメージ", "本週首領傷害", "Dano a chefes nesta semana" },
            ["이전 보스 요청의 결과 확인을 눌러 주세요."] = new[] { "Tap Check Result for the previous boss request.", "前のボスリクエストの「結果を確認」を押してください。", "請點擊先前首領請求的「確認結果」。", "Toque em Verificar resultado da solicitação anterior de chefe." },
            ["이전 보스 전투 결과를 확인해 주세요. 전투는 다시 실행되지 않습니다."] = new[] { "Check the previous boss battle result. The battle will not be replayed.", "前のボス戦の結果を確認してください。戦闘は再実行されません。", "請確認先前首領戰結果，戰鬥不會重新執行。", "Verifique o resultado da batalha anterior contra o chefe. A batalha não será repetida." },
            ["이전 요청 결과를 확인해 주세요."] = new[] { "Please check the previous request result.", "前のリクエスト結果を確認してください。", "請確認先前請求結果。", "Verifique o resultado da solicitação anterior." },
            ["이전 요청 결과를 확인해야 합니다. 요청 확인을 눌러 주세요."] = new[] { "You must check the previous request result. Tap Check Request.", "前のリクエスト結果の確認が必要です。「リクエストを確認」を押してください。", "必須確認先前請求結果。請點擊「確認請求」。", "É preciso verificar o resultado da solicitação anterior. Toque em Verificar solicitação." },
            ["이전 요청 기록을 보관하지 못했습니다. 요청 확인을 다시 눌러 주세요."] = new[] { "Failed to save the previous request record. Tap Check Request again.", "前のリクエスト記録を保存できませんでした。もう一度「リクエストを確認」を押してください。", "無法儲存先前請求記錄。請再次點擊「確認請求」。", "Não foi possível salvar o registro da solicitação anterior. Toque novamente em Verificar solicitação." },
            ["이전 요청 확인"] = new[] { "Check Previous Request", "前のリクエストを確認", "確認先前請求", "Verificar solicitação anterior" },
            ["이전 요청을 처리하고 있습니다."] = new[] { "Processing the previous request.", "前のリクエストを処理中です。", "正在處理先前請求。", "Processando a solicitação anterior." },
            ["이전 요청을 확인했습니다. 구매 보상은 우편함을 확인해 주세요."] = new[] { "Previous request verified. Check your mailbox for purchased rewards.", "前のリクエストを確認しました。購入報酬はメールボックスを確認してください。", "已確認先前請求。請至信箱查看購買獎勵。", "Solicitação anterior verificada. Confira as recompensas da compra na caixa de correio." },
            ["이전 요청의 복구 정보를 읽을 수 없습니다. 구매 우편과 고객지원에서 확인해 주세요."] = new[] { "Cannot read recovery data for the previous request. Check your purchase mail and contact support.", "前のリクエストの復旧情報を読み取れません。購入メールを確認し、サポートにお問い合わせください。", "無法讀取先前請求的復原資訊。請查看購買郵件並聯絡客服確認。", "Não foi possível ler os dados de recuperação da solicitação anterior. Confira as mensagens de compra e contate o suporte." },
            ["이전 요청의 응답 보관 기간이 지났습니다. 코인·구매 한도·우편함을 확인해 주세요. 자동으로 다시 구매하지 않습니다."] = new[] { "The response retention period for the previous request has expired. Check your coins, purchase limits, and mailbox. The purchase will not be repeated automatically.", "前のリクエストの応答保存期間が過ぎました。コイン・購入上限・メールボックスを確認してください。自動で再購入は行いません。", "先前請求的回應保存期限已過。請確認硬幣、購買上限與信箱。不會自動再次購買。", "O prazo de retenção da resposta anterior expirou. Confira suas moedas, limites de compra e caixa de correio. A compra não será repetida automaticamente." },
            ["이전 전투는 다시 실행되지 않습니다. 결과 확인을 눌러 주세요."] = new[] { "The previous battle will not be replayed. Tap Check Result.", "前の戦闘は再実行されません。「結果を確認」を押してください。", "先前戰鬥不會重新執行。請點擊「確認結果」。", "A batalha anterior não será repetida. Toque em Verificar resultado." },
            ["일일 미션"] = new[] { "Daily Missions", "デイリーミッション", "每日任務", "Missões diárias" },
            ["입장권 1장  ·  도전"] = new[] { "1 Ticket  ·  Challenge", "入場券1枚  ·  挑戦", "1張入場券  ·  挑戰", "1 ingresso  ·  Desafiar" },
            ["입장권 1장을 사용해 길드 보스에 도전하시겠습니까?\n조기 처치·패배·중단도 즉시 제출되며 입장권은 반환되지 않습니다."] = new[] { "Use 1 ticket to challenge the guild boss?\nEarly kills, defeats, and interruptions are also submitted immediately. Tickets are not refunded.", "入場券1枚を使ってギルドボスに挑戦しますか？\n早期撃破・敗北・中断も即座に送信され、入場券は返却されません。", "使用1張入場券挑戰公會首領？\n提前擊敗、落敗或中斷也會立即提交，入場券不會退還。", "Usar 1 ingresso para desafiar o chefe da guilda?\nAbates antecipados, derrotas e interrupções também são enviados imediatamente. Ingressos não são devolvidos." },
            ["자"] = new[] { "×10^24", "秭", "秭", "×10^24" },
            ["자유 가입"] = new[] { "Open Membership", "自由加入", "自由加入", "Entrada livre" },
            ["잠시 후 다시 시도해 주세요."] = new[] { "Please try again shortly.", "しばらくしてから再試行してください。", "請稍後再試。", "Tente novamente em instantes." },
            ["장"] = new[] { "(tickets)", "枚", "張", "(ingressos)" },
            ["장비 강화석"] = new[] { "Equipment Enhancement Stone", "装備強化石", "裝備強化石", "Pedra de aprimoramento de equipamento" },
            ["장비 던전 입장권"] = new[] { "Equipment Dungeon Ticket", "装備ダンジョン入場券", "裝備地城入場券", "Ingresso da Masmorra de Equipamentos" },
            ["장비 합성"] = new[] { "Fuse Equipment", "装備合成", "合成裝備", "Fundir equipamentos" },
            ["저장"] = new[] { "Save", "保存", "儲存", "Salvar" },
            ["저장한 시간 종료 결과를 서버 종료 시각에 제출합니다."] = new[] { "The saved time-out result will be submitted at the server's battle deadline.", "保存済みの時間切れ結果は、サーバーの戦闘終了時刻に送信されます。", "已儲存的時間結束結果將於伺服器的戰鬥截止時間提交。", "O resultado salvo de tempo esgotado será enviado no prazo final da batalha definido pelo servidor." },
            ["저장한 전투 결과의 서버 시각을 확인 중입니다. 잠시 후 같은 결과를 다시 확인해 주세요."] = new[] { "Checking the server time for the saved battle result. Check the same result again shortly.", "保存済みの戦闘結果のサーバー時刻を確認中です。しばらくしてから同じ結果を再確認してください。", "正在確認已儲存戰鬥結果的伺服器時間。請稍後再次確認同一份結果。", "Verificando o horário do servidor para o resultado de batalha salvo. Verifique o mesmo resultado novamente em instantes." },
            ["적 처치"] = new[] { "Defeat Enemies", "敵を倒す", "擊敗敵人", "Derrotar inimigos" },
            ["전송"] = new[] { "Send", "送信", "傳送", "Enviar" },
            ["전투 결과 확인"] = new[] { "Check Battle Result", "戦闘結果を確認", "確認戰鬥結果", "Verificar resultado da batalha" },
            ["전투 결과가 반영되었습니다. 획득 보상을 확인해 주세요."] = new[] { "The battle result has been applied. Check your earned rewards.", "戦闘結果が反映されました。獲得報酬を確認してください。", "已套用戰鬥結果，請查看獲得的獎勵。", "O resultado da batalha foi aplicado. Confira as recompensas obtidas." },
            ["전투 결과를 저장하지 못해 복귀할 수 없습니다. 결과 확인을 다시 눌러 주세요."] = new[] { "Cannot return because the battle result could not be saved. Tap Check Result again.", "戦闘結果を保存できなかったため戻れません。もう一度「結果を確認」を押してください。", "無法儲存戰鬥結果，因此無法返回。請再次點擊「確認結果」。", "Não é possível voltar porque o resultado da batalha não foi salvo. Toque novamente em Verificar resultado." },
            ["전투 복구 기록을 저장하지 못했습니다."] = new[] { "Failed to save the battle recovery record.", "戦闘の復旧記録を保存できませんでした。", "無法儲存戰鬥復原記錄。", "Não foi possível salvar o registro de recuperação da batalha." },
            ["전투 시간이 지나 재실행할 수 없습니다. 중단 결과를 확인해 주세요."] = new[] { "The battle time has elapsed and it cannot be replayed. Check the interrupted result.", "戦闘時間が過ぎたため再実行できません。中断結果を確認してください。", "戰鬥時間已過，無法重新執行。請確認中斷結果。", "O tempo da batalha acabou e ela não pode ser repetida. Verifique o resultado interrompido." },
            ["전투 시작 기록을 저장하지 못했습니다. 다시 시도해 주세요."] = new[] { "Failed to save the battle start record. Please try again.", "戦闘開始記録を保存できませんでした。再試行してください。", "無法儲存戰鬥開始記錄，請重試。", "Não foi possível salvar o registro de início da batalha. Tente novamente." },
            ["전투 중 · 종료 시 결과를 즉시 제출합니다. 입장권은 반환되지 않습니다."] = new[] { "In Battle · Results are submitted immediately when it ends. Tickets are not refunded.", "戦闘中 · 終了時に結果を即座に送信します。入場券は返却されません。", "戰鬥中 · 結束時立即提交結果，入場券不會退還。", "Em batalha · O resultado é enviado assim que ela termina. Ingressos não são devolvidos." },
            ["전투가 만료되었습니다. 입장권은 반환되지 않습니다."] = new[] { "The battle has expired. Tickets are not refunded.", "戦闘の期限が切れました。入場券は返却されません。", "戰鬥已到期，入場券不會退還。", "A batalha expirou. Ingressos não são devolvidos." },
            ["정보 갱신이 필요합니다. 갱신 전까지 길드 버프가 적용되지 않습니다."] = new[] { "Data needs to be refreshed. Guild buffs will not apply until then.", "情報の更新が必要です。更新するまでギルドバフは適用されません。", "需要更新資訊，更新前公會增益不會生效。", "É preciso atualizar os dados. Os bônus da guilda não serão aplicados até a atualização." },
            ["정산 완료"] = new[] { "Finalized", "集計完了", "結算完成", "Apuração concluída" },
            ["정원 초과"] = new[] { "Capacity Exceeded", "定員超過", "超出人數上限", "Capacidade excedida" },
            ["젬"] = new[] { "Gems", "ジェム", "寶石", "Gemas" },
            ["조"] = new[] { "×10^12", "兆", "兆", "×10^12" },
            ["주간"] = new[] { "Weekly", "週間", "每週", "Semanal" },
            ["주간 · 월간 구매 한도  |  구매한 아이템은 우편함으로 지급됩니다."] = new[] { "Weekly · Monthly Purchase Limits  |  Purchased items are delivered to your mailbox.", "週間・月間購入上限  |  購入アイテムはメールボックスに届きます。", "每週・每月購買上限  |  購買的道具將發送至信箱。", "Limites de compra semanais · mensais  |  Itens comprados são enviados à caixa de correio." },
            ["주간 길드 랭킹"] = new[] { "Weekly Guild Rankings", "週間ギルドランキング", "每週公會排名", "Classificação semanal de guildas" },
            ["주간 길드 정산 결과"] = new[] { "Weekly Guild Results", "ギルド週間集計結果", "公會每週結算結果", "Resultados semanais da guilda" },
            ["주간 랭킹 보상 수령을 확인했습니다."] = new[] { "Weekly ranking reward claim confirmed.", "週間ランキング報酬の受け取りを確認しました。", "已確認每週排名獎勵領取狀態。", "O resgate da recompensa de classificação semanal foi confirmado." },
            ["주간 보상 받기"] = new[] { "Claim Weekly Reward", "週間報酬を受け取る", "領取每週獎勵", "Resgatar recompensa semanal" },
            ["주간 정산 중입니다. 완료 후 보상을 확인해 주세요."] = new[] { "Weekly results are being finalized. Check rewards once complete.", "週間集計中です。完了後に報酬を確認してください。", "每週結算中，請於完成後查看獎勵。", "Os resultados semanais estão sendo apurados. Confira as recompensas após a conclusão." },
            ["주간 집계가 바뀌었습니다. 새로고침해 주세요."] = new[] { "The weekly tally has changed. Please refresh.", "週間集計が変更されました。更新してください。", "每週統計已變更，請重新整理。", "A contagem semanal mudou. Atualize." },
            ["중단된 전투 정리"] = new[] { "Resolve Interrupted Battle", "中断した戦闘を処理", "處理中斷的戰鬥", "Resolver batalha interrompida" },
            ["지난 보상 확인"] = new[] { "Check Past Rewards", "過去の報酬を確認", "查看過往獎勵", "Ver recompensas anteriores" },
            ["지난주 결과"] = new[] { "Last Week's Results", "先週の結果", "上週結果", "Resultados da semana passada" },
            ["진행 중인 길드 요청을 먼저 확인해 주세요."] = new[] { "Please check the pending guild request first.", "処理中のギルドリクエストを先に確認してください。", "請先確認處理中的公會請求。", "Verifique primeiro a solicitação pendente da guilda." },
            ["진행 중인 요청을 먼저 확인해 주세요."] = new[] { "Please check the pending request first.", "処理中のリクエストを先に確認してください。", "請先確認處理中的請求。", "Verifique primeiro a solicitação pendente." },
            ["집계 중"] = new[] { "Tallying", "集計中", "統計中", "Apurando" },
            ["차단"] = new[] { "Block", "ブロック", "封鎖", "Bloquear" },
            ["차단하지 못했습니다. 차단 목록을 확인해 주세요."] = new[] { "Failed to block. Please check your block list.", "ブロックできませんでした。ブロックリストを確認してください。", "封鎖失敗，請查看封鎖名單。", "Não foi possível bloquear. Confira sua lista de bloqueados." },
            ["차단했습니다."] = new[] { "Blocked.", "ブロックしました。", "已封鎖。", "Bloqueado." },
            ["참여 보상"] = new[] { "Participation Rewards", "参加報酬", "參與獎勵", "Recompensas de participação" },
            ["참여 보상을 확인하고 있습니다."] = new[] { "Checking participation rewards.", "参加報酬を確認中です。", "正在確認參與獎勵。", "Verificando recompensas de participação." },
            ["채팅 기록을 읽을 수 없습니다. 다시 연결해 주세요."] = new[] { "Cannot read chat history. Please reconnect.", "チャット履歴を読み取れません。再接続してください。", "無法讀取聊天記錄，請重新連線。", "Não foi possível ler o histórico do chat. Reconecte-se." },
            ["첫 유효 제출부터 참여합니다. 이미 완료된 이전 단계 보상은 소급되지 않습니다."] = new[] { "Participation begins with your first valid submission. Rewards for stages already completed are not granted retroactively.", "最初の有効な送信から参加扱いになります。それ以前に達成済みの段階報酬は遡って付与されません。", "首次有效提交後才算參與。先前已完成的階段獎勵不會追溯發放。", "A participação começa com seu primeiro envio válido. Etapas já concluídas não concedem recompensas retroativas." },
            ["첫 유효 참여 이후 달성한 단계부터 보상을 받습니다.\n지난주에 획득한 보상도 수령할 수 있습니다."] = new[] { "Rewards start with stages completed after your first valid participation.\nYou can also claim rewards earned last week.", "最初の有効な参加後に達成した段階から報酬を獲得できます。\n先週獲得した報酬も受け取れます。", "首次有效參與後達成的階段才可獲得獎勵。\n也可領取上週獲得的獎勵。", "Você recebe recompensas pelas etapas concluídas após sua primeira participação válida.\nTambém é possível resgatar recompensas obtidas na semana passada." },
            ["최고 레벨 · 누적 EXP {0}"] = new[] { "Max Level · Total EXP {0}", "最大レベル · 累計EXP {0}", "最高等級 · 累積EXP {0}", "Nível máximo · EXP total {0}" },
            ["최종 공격력 증가"] = new[] { "Increased Final ATK", "最終攻撃力増加", "最終攻擊力提升", "Aumento de ATQ final" },
            ["추방"] = new[] { "Kick", "追放", "踢出", "Expulsar" },
            ["추천 길드"] = new[] { "Recommended Guilds", "おすすめギルド", "推薦公會", "Guildas recomendadas" },
            ["출석 결과를 다시 확인해 주세요. 확인 전까지 길드 버프가 중지됩니다."] = new[] { "Please recheck your check-in result. Guild buffs are suspended until confirmed.", "出席結果を再確認してください。確認するまでギルドバフは停止されます。", "請重新確認簽到結果，確認前公會增益將暫停生效。", "Verifique novamente o resultado da presença. Os bônus da guilda ficam suspensos até a confirmação." },
            ["출석 날짜가 변경되었습니다. 길드 정보를 갱신한 뒤 다시 시도해 주세요."] = new[] { "The check-in date has changed. Refresh guild data and try again.", "出席日が変わりました。ギルド情報を更新してから再試行してください。", "簽到日期已變更，請更新公會資訊後再試。", "A data de presença mudou. Atualize os dados da guilda e tente novamente." },
            ["출석 보상: 길드 EXP +5 · 길드 코인 +50"] = new[] { "Check-in Reward: Guild EXP +5 · Guild Coins +50", "出席報酬：ギルドEXP +5 · ギルドコイン +50", "簽到獎勵：公會EXP +5 · 公會硬幣 +50", "Recompensa de presença: EXP da Guilda +5 · Moedas da Guilda +50" },
            ["출석 완료"] = new[] { "Checked In", "出席済み", "已簽到", "Presença registrada" },
            ["출석 재확인"] = new[] { "Recheck Check-in", "出席を再確認", "重新確認簽到", "Rever presença" },
            ["출석하기"] = new[] { "Check In", "出席する", "簽到", "Registrar presença" },
            ["취소"] = new[] { "Cancel", "キャンセル", "取消", "Cancelar" },
            ["코스튬 던전 입장권"] = new[] { "Costume Dungeon Ticket", "コスチュームダンジョン入場券", "時裝地城入場券", "Ingresso da Masmorra de Trajes" },
            ["코스튬 소환석 획득량 증가"] = new[] { "Increased Costume Summon Stone Gain", "コスチューム召喚石獲得量増加", "時裝召喚石獲得量提升", "Aumento de pedras de invocação de trajes obtidas" },
            ["코인 부족"] = new[] { "Not Enough Coins", "コイン不足", "硬幣不足", "Moedas insuficientes" },
            ["탈퇴 후 12시간 동안은 길드에 가입하거나 만들 수 없습니다."] = new[] { "You cannot join or create a guild for 12 hours after leaving.", "脱退後12時間はギルドへの加入・作成ができません。", "退出後12小時內無法加入或建立公會。", "Você não pode entrar em uma guilda nem criar uma por 12 horas após sair." },
            ["표시할 길드 버프가 없습니다."] = new[] { "No guild buffs to display.", "表示するギルドバフはありません。", "沒有可顯示的公會增益。", "Nenhum bônus da guilda para exibir." },
            ["프로필"] = new[] { "Profile", "プロフィール", "個人資料", "Perfil" },
            ["프리시즌"] = new[] { "Preseason", "プレシーズン", "季前賽", "Pré-temporada" },
            ["프리시즌 · 순위 보상 없이 랭킹을 확인할 수 있습니다."] = new[] { "Preseason · Rankings are available, but there are no ranking rewards.", "プレシーズン · 順位報酬なしでランキングを確認できます。", "季前賽 · 可查看排名，但不發放排名獎勵。", "Pré-temporada · A classificação está disponível, mas não há recompensas de classificação." },
            ["피해를 기록한 길드 {0}개 · {1}개 이상일 때 순위 보상 지급"] = new[] { "Guilds with Recorded Damage: {0} · Ranking rewards require at least {1} guilds", "ダメージを記録したギルド {0} · {1}ギルド以上で順位報酬付与", "已記錄傷害的公會 {0}個 · 至少{1}個才發放排名獎勵", "Guildas com dano registrado: {0} · É preciso ter pelo menos {1} guildas para recompensas de classificação" },
            ["하루 한 번 출석할 수 있습니다. (UTC 0시 초기화)"] = new[] { "You can check in once per day. (Resets at 00:00 UTC)", "出席は1日1回です。（UTC 0時リセット）", "每日可簽到一次。（UTC 0時重置）", "Você pode registrar presença uma vez por dia. (Reinicia às 0h UTC)" },
            ["해"] = new[] { "×10^20", "垓", "垓", "×10^20" },
            ["현재 길드원들이 이번 주 이 길드에서 기록한 피해입니다."] = new[] { "Damage recorded in this guild this week by its current members.", "現在のメンバーが今週このギルドで記録したダメージです。", "目前成員本週在此公會記錄的傷害。", "Dano registrado nesta guilda nesta semana pelos membros atuais." },
            ["협동 던전"] = new[] { "Co-op Dungeon", "協力ダンジョン", "協作地城", "Masmorra cooperativa" },
            ["협동 보스"] = new[] { "Co-op Boss", "協力ボス", "協作首領", "Chefe cooperativo" },
            ["협동 보스 · 보상 확인"] = new[] { "Co-op Boss · Rewards", "協力ボス・報酬確認", "協力首領・確認獎勵", "Chefe cooperativo · Recompensas" },
            ["화신 던전 입장권"] = new[] { "Incarnation Dungeon Ticket", "化身ダンジョン入場券", "化身地城入場券", "Ingresso da Masmorra de Encarnações" },
            ["화신 성장 재료"] = new[] { "Incarnation Growth Materials", "化身成長素材", "化身成長材料", "Materiais de crescimento de encarnação" },
            ["확인"] = new[] { "Confirm", "確認", "確認", "Confirmar" },
            ["확정된 수령 보상이 없습니다.\n첫 참여 길드의 주간 결과로 보상이 결정됩니다."] = new[] { "No confirmed rewards to claim.\nRewards are determined by the weekly results of your first participating guild.", "受け取りが確定した報酬はありません。\n最初に参加したギルドの週間結果で報酬が決まります。", "尚無已確定可領取的獎勵。\n獎勵依首次參與公會的每週結果決定。", "Não há recompensas confirmadas para resgatar.\nAs recompensas são definidas pelos resultados semanais da primeira guilda em que você participou." },
            ["확정된 주간 결과입니다."] = new[] { "These are the finalized weekly results.", "確定した週間結果です。", "這是已確定的每週結果。", "Estes são os resultados semanais finais." }
        };

        /// <summary>
        /// GameObject names whose Text is translated whatever its role. Matching is ordinal and on
        /// the name only, so renaming one of these objects stops its translation. The text must
        /// still be an exact catalog key.
        /// </summary>
        private static readonly HashSet<string> FixedLabelNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "EmptyTitle", "EmptyDesc", "EmptyText", "ListTitle", "EmblemLabel", "NameLabel", "GuildMenuLabel",
            "IntroLabel", "NoticeLabel", "JoinTypeLabel", "ServerNotice", "JoinTypeNotice", "MembersHeader",
            "ApplicationsEmptyText", "ProfileLabel", "BadgeLabel", "Rules", "RewardHeading", "Eligibility", "Completed"
        };

        /// <summary>
        /// Holds one record per Text, keyed weakly so that records do not keep destroyed UI
        /// components alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Text, LabelSource> Labels = new ConditionalWeakTable<Text, LabelSource>();
    }
}
