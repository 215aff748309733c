/*
 * Builds the Traditional Chinese help text, one string per help section, chosen by index in
 * Section. Each section method joins literal text with the HelpText helpers: Head for headings,
 * Muted for side notes, Key for key labels. The text is rebuilt on every call and nothing is
 * cached. Key labels come from the live Plugin bindings, and the allowed-mods and blocked-items
 * lists come from HelpText, so both reflect their state at the moment of the call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RankedPeak.Ui;

namespace RankedPeak.Localization;

/// <summary>Die Hilfe als zusammenhängender Text in Chinesisch (Traditionell), ein Text pro
/// Abschnitt. Gleicher Inhalt wie HelpTextEn, nur in dieser Sprache.
///
/// Der Text verwendet HelpText.Head / HelpText.Muted / HelpText.Key und die Listen-Methoden.</summary>
internal static class HelpTextZhHant
{
    /// <summary>Text of the section with the given index; unknown indices show troubleshooting.</summary>
    internal static string Section(int index)
    {
        // The indices are positional: 0 through 13 each map to one section. Index 13 and every
        // other value, including negatives and anything above 13, fall through to Troubleshooting,
        // so an out-of-range index never throws. For example, Section(-1) and Section(99) both
        // return the same text as Section(13). Reordering these cases changes which text each
        // index shows.
        return index switch
        {
            0 => Overview(),
            1 => DailyCup(),
            2 => GhostDuel(),
            3 => Speedrun(),
            4 => LiveRace(),
            5 => Timing(),
            6 => Elo(),
            7 => Ghosts(),
            8 => Leaderboards(),
            9 => Fairness(),
            10 => AllowedMods(),
            11 => BlockedItems(),
            12 => BuiltWithAi(),
            13 => Troubleshooting(),
            _ => Troubleshooting(),
        };
    }

    /// <summary>
    /// Four lines at the end embed the current key bindings through Plugin.*.Value, so rebuilding
    /// this text after a rebind shows the new keys. Each line passes the Key markup inside a Muted
    /// call, so the key label is nested within the muted styling.
    /// </summary>
    private static string Overview()
    {
        // The section opens with plain prose, then lists the four modes. Each bullet uses the "•
        // " prefix, a Head label and a " – " separator, the same pattern the other sections' lists
        // use.
        return "PEAK RANKED 把這座山變成了一條賽道。模組按速通規則給你計時，保證所有人爬的"
            + "是同一座山、拿的是同一批物品，再把成績送上全球排行榜。\n\n"
            + HelpText.Head("右側路牌上的四個模式") + "\n"
            + "•  " + HelpText.Head("每日杯") + " – 主模式。每天一座山，全世界都一樣。計入你的段位。\n"
            + "•  " + HelpText.Head("1V1 幻影決鬥") + " – 和別人錄下來的那一局正面對決。計入你的段位。\n"
            + "•  " + HelpText.Head("速通") + " – 自由練習：種子、地圖、路線都自己挑。不計段位。\n"
            + "•  " + HelpText.Head("即時競速") + " – 幾個人同時跑同一條路線。不計段位。\n\n"
            + "最上面那塊路牌顯示你的段位，點開就是排行榜。最下面那塊開啟這個視窗。\n\n"
            + HelpText.Head("你當前的按鍵") + "\n"
            + HelpText.Muted("計時器顯示   " + HelpText.Key(Plugin.OverlayToggleKey.Value)) + "\n"
            + HelpText.Muted("設定   " + HelpText.Key(Plugin.SettingsMenuKey.Value)) + "\n"
            + HelpText.Muted("競速視窗   " + HelpText.Key(Plugin.RaceMenuKey.Value) + "  "
                             + "（僅競速進行中）") + "\n"
            + HelpText.Muted("放棄本局   " + HelpText.Key(Plugin.RunResetKey.Value));
    }

    /// <summary>
    /// Static text with no bound values. The daily reset hour is a literal inside the string and is
    /// not read from any setting, so a schedule change has to be edited here by hand.
    /// </summary>
    private static string DailyCup()
    {
        return "每天一座山——同一張地圖、同一個種子、同一批物品，全世界都一樣。"
            + "正是這一點，才讓每日榜有可比性。\n\n"
            + HelpText.Head("怎麼開始") + "\n"
            + "點" + HelpText.Head("每日杯") + "路牌。"
            + "模組從伺服器取來當天的種子，直接把你送進關卡——跳過機場。\n\n"
            + HelpText.Head("什麼計入成績") + "\n"
            + "•  計分的是你登頂的用時。\n"
            + "•  這局會計入你的 ELO 段位。\n"
            + "•  一天到 17:00 UTC 結束，之後島就換了。主選單右上角有換島的倒計時。\n"
            + "•  跑完之後在結算裡能看到你的名次，排行榜的每日杯下面也隨時查得到。\n\n"
            + HelpText.Muted("如果你死了或者中途退出關卡，這次嘗試算作放棄——沒有成績。");
    }

    /// <summary>
    /// Plain text only. The duel rules it states (first to the summit wins, ELO is settled at once,
    /// a missing opponent still starts the run) are descriptions and are not enforced by anything
    /// here.
    /// </summary>
    private static string GhostDuel()
    {
        return "和一個不必線上的真人對手比賽：你跑的是他錄下來的那一局。\n\n"
            + HelpText.Head("怎麼開始") + "\n"
            + "點" + HelpText.Head("1V1 幻影決鬥") + "路牌。"
            + "模組會找一個 ELO 相近的對手，載入他的錄影，把你倆放在同一種子上開跑。"
            + "跑的過程中你能看見他就在旁邊，是一個半透明的人形。\n\n"
            + HelpText.Head("什麼計入成績") + "\n"
            + "•  先登頂的人贏。\n"
            + "•  跑完立刻結算 ELO。\n"
            + "•  要是沒找到合適的對手，照樣開跑——只是沒有幻影。\n\n"
            + HelpText.Muted("幻影碰不到你，也撿不了東西。它是個顯示，不是玩家。");
    }

    /// <summary>
    /// Lists the speedrun window options as bullets. The option names in Head are meant to read the
    /// same as the labels the player sees in that window, so keep the two consistent.
    /// </summary>
    private static string Speedrun()
    {
        return "練習模式——同時也是你想往 speedrun.com 提交成績時用的那個模式。\n\n"
            + HelpText.Head("怎麼開始") + "\n"
            + "點" + HelpText.Head("速通") + "路牌。視窗裡可以設：\n"
            + "•  " + HelpText.Head("指定 / 隨機") + " – 自己挑種子和地圖，或者開跑那一刻現擲。\n"
            + "•  " + HelpText.Head("種子") + " – 同一個數字給出同一座山，物品也一樣。\n"
            + "•  " + HelpText.Head("地圖") + " – 輪換池裡的某一座島。\n"
            + "•  " + HelpText.Head("天階等級") + " – 遊戲難度。\n"
            + "•  " + HelpText.Head("路線") + " – 整座山，或者只跑某一段來練。\n\n"
            + HelpText.Head("什麼計入成績") + "\n"
            + "•  不計 ELO——這個模式不影響你的段位。\n"
            + "•  成績仍然會上速通榜，按地圖、路線、遊戲版本分開列。\n\n"
            + HelpText.Muted("單獨一段自成分類，永遠不會和整趟攀登混在同一張榜裡。");
    }

    /// <summary>
    /// This is the longest section and embeds two live bindings, RaceMenuKey and ClockToggleKey.
    /// The revive timings (10, 20, then 30 seconds), the +0.10 curse per death and the fifth-death
    /// limit are literal numbers in the text and are not derived from code. A nested Head call
    /// wraps the items-and-hazards option name a second time, so the revive option can point to
    /// where it sits.
    /// </summary>
    private static string LiveRace()
    {
        return "幾個人、同一條路線、同一秒出發。\n\n"
            + HelpText.Head("怎麼開始") + "\n"
            + "•  點" + HelpText.Head("即時競速") + "路牌，把路線設好，按" + HelpText.Head("建立") + "。\n"
            + "•  你會拿到一個房間碼。想參加的人在同一個視窗裡輸入它。\n"
            + "•  人到齊後倒計時開始——自動開始，或者由你作為建立者下令開始。\n\n"
            + HelpText.Head("公平的起跑") + "\n"
            + "倒計時結束前，所有人的操作都是鎖住的。"
            + "沒有這把鎖，決定勝負的就成了載入速度：誰先讀完誰就能先站好位。\n\n"
            + HelpText.Head("競速途中") + "\n"
            + "所有參加者的名次在右上角。按 " + HelpText.Key(Plugin.RaceMenuKey.Value) + " 可以把競速視窗叫回來"
            + "——房間碼、參加者名單，以及退出。\n"
            + HelpText.Muted("這個鍵只在競速進行中有效。每日杯或速通裡，那個視窗沒什麼可做的。")
            + "\n\n"
            + HelpText.Head("房主選項") + "\n"
            + "•  " + HelpText.Head("自動結束") + "：第一個人登頂之後開始的等待時間。"
            + "時間一到，還留在山上的所有人一起結束——記為未完賽。\n"
            + "•  " + HelpText.Head("物品與危險") + "：給整場競速開關物品和危險，就像遊戲裡的自定義冒險。"
            + "改過任何東西，這場就變成私人局：成績不上任何排行榜。伺服器禁用的物品依舊禁用。\n"
            + "•  " + HelpText.Head("復活死亡的玩家") + "（在" + HelpText.Head("物品與危險") + "裡，最上面）：死亡不會結束這局。"
            + "你會在地上躺 10、20、然後 30 秒，"
            + "然後在自己屍體處站起來——如果是從懸崖或岩漿裡摔下去，則在最後一個安全點——"
            + "物品都在，每次死亡 +0.10 詛咒，狀態值上限被壓住。第五次死亡才結束這局。"
            + "競速仍然公開，但帶死亡的那一局不上榜。"
            + "你躺著的時候別人看得見，長按互動鍵就是放棄：記未完賽，轉入觀戰。"
            + "存檔旗和遊戲裡一樣管用；變成骷髏復活回來也還是骷髏。\n\n"
            + HelpText.Head("跑完之後") + "\n"
            + "沒跑完的人按進度排在完賽者後面。"
            + "觀戰某個人時，" + HelpText.Key(Plugin.ClockToggleKey.Value) + " 可以在你自己已定格的成績和他的即時用時之間切換大時鐘；每個幻影都帶著自己的名字。\n\n"
            + HelpText.Muted("不計 ELO——即時競速是為了好玩，也是為了練手。");
    }

    /// <summary>
    /// Applies TextMeshPro rich-text color tags directly instead of going through a helper, so the
    /// two split colors are fixed here. It embeds OverlayToggleKey and RunResetKey. Head wraps the
    /// single word meaning "not" in the last sentence purely for emphasis.
    /// </summary>
    private static string Timing()
    {
        return HelpText.Head("計時什麼時候開始") + "\n"
            + "你第一次操作的時候——也就是你能真正操控角色的那一刻。"
            + "這也是 speedrun.com 計時的規則。"
            + "遊戲自己的起點大約早四秒，在飛入動畫中間；從那裡算，每個人的成績都會莫名地長。\n"
            + HelpText.Muted("不是設定項——所有人同一個規則，因為排行榜只能比較用同一種量法量出來的成績。")
            + "\n\n"
            + HelpText.Head("什麼時候停") + "\n"
            + "登頂時。死了就是死亡收場，離開關卡算放棄。兩種都沒有計分成績。\n\n"
            + HelpText.Head("它顯示在哪") + "\n"
            + "計時面板跟著本局出現、跟著本局消失——在主選單和機場，它只會顯示你上一次嘗試的狀態。"
            + "按 " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " 可以隨時提前叫出來，也可以在跑的過程中藏起來。\n\n"
            + HelpText.Head("PEAK RANKED 之外的對局") + "\n"
            + "用平時的方式開遊戲——離線遊玩、開房、進朋友的房間——模組不插手：不計時、不彈結算卡、什麼也不記錄。原版就是原版。\n"
            + "你要是還是想要那個時鐘，可以在"
            + HelpText.Head("設定 – 對局與計分") + "裡，把" + HelpText.Head("PEAK RANKED 之外的對局")
            + "那一行開啟。這種成績只留在你本機——它上不了榜，因為種子、地圖和天階不是我們設的，我們沒法為它擔保。\n\n"
            + HelpText.Head("分段") + "\n"
            + "每到一個篝火都會記一次分段。計時面板把它們和對比局並排放，"
            + "<color=#1B8449>綠色</color>是更快，<color=#BA322D>紅色</color>是更慢。\n\n"
            + HelpText.Head("對比的是什麼") + "\n"
            + "對比對象永遠是你在" + HelpText.Head("同一張地圖、同一條路線") + "上的某一次成績。"
            + "別的山的時間沒有意義：PEAK 每一座山都由不同的一組生物群系拼成。\n"
            + "那個分類裡還沒有跑完的記錄時，會顯示一條短橫線而不是時間——寧可什麼都不給，也不給一個毫無意義的數字。\n\n"
            + "預設是你在這個分類裡的最好成績。"
            + "你也可以改成釘住某一局：開啟排行榜，進" + HelpText.Head("我的記錄")
            + "，點一行。計時面板上就會寫" + HelpText.Head("對比（指定）") + "而不是"
            + HelpText.Head("對比（最佳）") + "，不會被誤認成你的最好成績。\n"
            + HelpText.Muted("在" + HelpText.Head("設定 – 對局與計分") + "裡，那一行叫「對比對象」。")
            + "\n\n"
            + HelpText.Head("放棄一局") + "\n"
            + HelpText.Key(Plugin.RunResetKey.Value) + " 鍵把計時歸零，等下一次嘗試。"
            + "它" + HelpText.Head("不會") + "重新載入地圖——山還是你離開時的樣子。";
    }

    /// <summary>
    /// The tier ranges are literal and contiguous: each bound ends one below the next start. For
    /// example, 799 is followed by 800 and 1,199 by 1,200. The four middle tiers are each 400
    /// points wide, while the lowest has no lower bound and the highest has no upper bound.
    /// </summary>
    private static string Elo()
    {
        return "ELO 是衡量你有多強的一個數字。贏下強的對手就漲，輸給弱的對手就掉。\n\n"
            + HelpText.Head("六個攀登段位") + "\n"
            + "•  偵察員   " + HelpText.Muted("最高 799") + "\n"
            + "•  徒步者   " + HelpText.Muted("800 – 1,199") + "\n"
            + "•  攀登者   " + HelpText.Muted("1,200 – 1,599") + "\n"
            + "•  登山家   " + HelpText.Muted("1,600 – 1,999") + "\n"
            + "•  夏爾巴   " + HelpText.Muted("2,000 – 2,399") + "\n"
            + "•  巔峰傳奇   " + HelpText.Muted("2,400 起") + "\n"
            + "每個段位還有三個小級（I、II、III）。\n\n"
            + HelpText.Head("定級") + "\n"
            + "前三次計分對局是定級局。還沒跑完之前，段位牌上寫的是「定級」而不是段位。\n\n"
            + HelpText.Head("什麼會影響段位") + "\n"
            + "•  " + HelpText.Head("每日杯") + " – 一天一次，ELO 給得多。\n"
            + "•  " + HelpText.Head("幻影決鬥") + " – 每場給得少，但隨時能打。\n"
            + "•  " + HelpText.Head("速通和即時競速") + " – 一點都不給。";
    }

    /// <summary>
    /// The replay controls (P, the arrow keys, F, WASD, space/Ctrl, right mouse) are written as
    /// plain letters, not through HelpText.Key. Unlike the Plugin bindings, they will not change if
    /// those controls are rebound.
    /// </summary>
    private static string Ghosts()
    {
        return "幻影是一局攀登的錄影：同一條路線、同一道走法，和你的計時同步播放。\n\n"
            + HelpText.Head("你自己的最好成績幻影") + "\n"
            + "只要你在同一模式再跑同一張地圖，它就自動陪你跑。"
            + "它來自你本機的錄影，不從伺服器來。\n\n"
            + HelpText.Head("拿別人的幻影練") + "\n"
            + "在排行榜裡點一行，然後按" + HelpText.Head("對戰這個幻影") + "。"
            + "模組會接管那一局的種子和地圖，讓你對著它開跑。\n"
            + HelpText.Muted("淡出的行點不了：那一局來自別的地圖集，它的走法在當前遊戲版本里會穿進石頭裡。")
            + "\n\n"
            + HelpText.Head("幻影會顯示什麼（幻影 V2）") + "\n"
            + "幻影穿著那位玩家自己的服裝和徽章，動作是真實的身體——手抓著巖壁、墜落、做表情。"
            + "它用兩隻手拿著當時拿的東西，位置就在他拿的地方；他放置的東西——繩子、鎖鏈、錨、巖釘、豆藤、氣球——會以帶名字的淡色全息形式出現。"
            + "1.3 之前的錄影還是按老樣子播放。\n\n"
            + HelpText.Head("回放") + "\n"
            + "在排行榜或" + HelpText.Head("我的記錄") + "裡選一行，按"
            + HelpText.Head("回放") + "。你會落在那一座山上，自己不帶任何一局：底下一條時間軸"
            + "（P 播放/暫停，方向鍵跳躍和改速度，F 跟隨幻影），自由鏡頭（WASD、空格/Ctrl、滑鼠右鍵環視），左上角是他的計時，右上角是他的揹包。"
            + "你沒跑完的局（死了、退出）也留著，標為未完賽——預設留最近 10 局，見「設定 – 回放與訓練」。\n\n"
            + HelpText.Head("訓練裡暫停和倒回") + "\n"
            + "在幻影訓練裡，" + HelpText.Head("P") + " 會凍住你、你的時鐘和整個世界；幻影可以在時間軸上拖動。"
            + "下面那條紫色滑條是你：把它拖回去，再按"
            + HelpText.Head("從……重開") + "，就會帶著當時的體力、狀態效果和整個揹包回到那個位置——最遠回到你上一個篝火。"
            + "兩條滑條解除聯動可以把幻影挪到你旁邊；" + HelpText.Head("即時")
            + "把它放回你的時鐘上。\n\n"
            + HelpText.Head("同種子，同天氣") + "\n"
            + "下雨、暴雪、大風、龍捲風，以及晝夜時刻，都跟著種子和你的用時走。同一個種子上的人，會在同一秒遇到同一場暴風雪。\n\n"
            + HelpText.Muted("顯示人數和不透明度在「設定 – 幻影與回放」裡。同一頁還能設同時以人形出現多少名即時對手——不過有沒有人形，由那場競速的房主決定。");
    }

    /// <summary>
    /// Static text. The leaderboard view names in Head are meant to match the tab labels, and the
    /// closing Muted note explains why segments are filtered by biome name rather than by number.
    /// </summary>
    private static string Leaderboards()
    {
        return "排行榜從右邊架子最上面那塊路牌開啟。裡面有三種檢視。\n\n"
            + "•  " + HelpText.Head("ELO 排名") + " – 誰是最強的攀登者。\n"
            + "•  " + HelpText.Head("每日杯") + " – 今天這座山上的用時，也可以看歷史全部。\n"
            + "•  " + HelpText.Head("速通") + " – 所有跑得快的局，也就是 speedrun.com 的視角。\n\n"
            + HelpText.Head("為什麼分開分類") + "\n"
            + "只有路線一樣，時間才有意義。所以速通檢視按這些分開：\n"
            + "•  " + HelpText.Head("地圖") + " – 每一座島都是不同的山。\n"
            + "•  " + HelpText.Head("路線") + " – 整座山，或者單獨一段。"
            + "一段只花掉一小部分時間；混在一起，這張榜就不再是排名了。\n"
            + "•  " + HelpText.Head("遊戲版本") + " – 一次更新可能改動這座山。預設只顯示你自己的版本；需要時可以把全部版本混在一起。\n\n"
            + HelpText.Muted("分段是按生物群系的名字篩的，不是按編號：第 2 段在一座島上是雨林，在下一座島上就是森林。");
    }

    /// <summary>
    /// Refers to other sections by wrapping their titles in Head. If a section title changes in
    /// this language, these in-text references need the same wording. The two numbered Muted lines
    /// near the end are fixed text and are not built from any setting.
    /// </summary>
    private static string Fairness()
    {
        return "排行榜的價值，恰好等於大家願意給它的信任。所以這裡把話說明白：計分對局裡模組做了什麼，以及沒做什麼。\n\n"
            + HelpText.Head("會記錄什麼") + "\n"
            + "計分對局進行中，模組每秒兩次記錄你上山走的路徑、你身上帶的東西，以及體力和狀態條的走勢。這也就是你幻影的素材來源。"
            + "除此之外，它還會記下一些遊戲狀態訊號用於公平性檢查：有沒有數值以遊戲本身不可能產生的方式變動。\n\n"
            + HelpText.Head("不會記錄什麼") + "\n"
            + "•  遊戲程序之外的一切都不碰。不讀檔案、不截圖、不列你執行的程式、不記錄按鍵。\n"
            + "•  原版對局裡什麼都不做。從左邊那塊路牌開始，模組只給你計時。\n\n"
            + HelpText.Head("哪些模組可以執行") + "\n"
            + "在計分對局裡——凡是從" + HelpText.Head("右側") + "路牌開始的——"
            + "只有白名單上的模組保持啟用。其他模組在對局期間一律關閉，你回到主選單的那一刻就恢復。"
            + "這樣榜上每個人都是在同樣條件下爬的，也沒人需要事後證明自己的模組無害。"
            + HelpText.Head("允許的模組") + "那一章列出了當前名單。\n\n"
            + "計分對局之外什麼都不動：從左邊路牌開始，你的配置怎麼裝的就怎麼跑。\n\n"
            + HelpText.Head("哪些物品可以刷出來") + "\n"
            + "有少數幾件物品是讓你跳過一段路，而不是爬過去。"
            + "凡是從右側路牌開始的對局，這些東西都會從掉落裡拿掉——不是從你遊戲裡刪掉，只是不會抽到。"
            + "是哪些、為什麼，在" + HelpText.Head("禁用物品") + "那一章；名單來自伺服器，不用更新模組就能變。\n\n"
            + HelpText.Head("你的模組不在名單上？") + " 說一聲——名單是手工維護的，外觀類和便利類的模組本來就該在裡面。\n"
            + HelpText.Muted("1. 進 Discord：  discord.gg/exampleinvite") + "\n"
            + HelpText.Muted("2. 在 PEAK RANKED 帖子裡留言（進服之後帖子才會對你可見）：") + "\n"
            + HelpText.Muted("   discord.com/channels/100000000000000000/200000000000000000") + "\n\n"
            + HelpText.Head("惹眼的成績會怎麼樣") + "\n"
            + "它從來不會被直接判掉——而是被單獨留出來，由人來看。"
            + "誤殺一次誠實成績，比晚一次審核才抓到作弊更糟。"
            + "凡是閾值靠標定、而非絕對的地方，結算卡上會寫" + HelpText.Muted("審核中") + "，讓你知道你的成績在檢查中，而不是丟了。";
    }

    /// <summary>
    /// Calls HelpText.AllowedModsList() each time this text is built, so the list shows whatever
    /// that helper returns at that moment. The 30-minute refresh figure is only literal text.
    /// </summary>
    private static string AllowedMods()
    {
        // Opens with a Head-wrapped side label that ties this section to the right-side signs,
        // which Fairness and BlockedItems also refer to.
        return "在計分對局裡——凡是從" + HelpText.Head("右側")
            + "路牌開始的——只有這份名單上的模組保持啟用。其他模組一律關閉，直到你回到主選單。理由寫在" + HelpText.Head("公平競技") + "那一章。\n\n"
            + HelpText.Head("當前名單") + "\n"
            + "名單在伺服器上手工維護，你坐在主選單裡時會自動重新整理，最多每 30 分鐘一次。\n\n"
            + HelpText.AllowedModsList() + "\n\n"
            + HelpText.Muted("名字前面有標記，說明你裝了那個模組；灰字是它的識別符號。"
                             + "有些條目是 Harmony ID，對應不上任何外掛名。少了你的模組？"
                             + HelpText.Head("公平競技") + "裡寫了怎麼加。");
    }

    /// <summary>
    /// Mirrors AllowedMods: the list comes from HelpText.BlockedItemsList() at call time, and the
    /// surrounding text explains it. The refresh interval is again literal text only.
    /// </summary>
    private static string BlockedItems()
    {
        return "有少數幾件物品是越過一段路，而不是爬過那段路——它們直接把你帶過本來該靠本事掙來的一段。"
            + "這些物品會從 PEAK RANKED 開始的對局掉落裡拿掉，"
            + "好讓一個快成績說明的是攀登，而不是正好有東西躺在箱子裡。\n\n"
            + HelpText.Head("在哪些情況下生效") + "\n"
            + "凡是從" + HelpText.Head("右側") + "路牌開始的對局——每日杯、幻影決鬥、速通、即時競速都一樣。"
            + "從" + HelpText.Head("左側")
            + "路牌開始就什麼都不動：你的遊戲刷的還是它一直刷的那些。\n\n"
            + HelpText.Head("怎麼實現的") + "\n"
            + "被禁的物品在填充山體之前就從掉落表裡移除了。"
            + "它不是事後刪除，跑的過程中也不會有東西從你手裡消失——那個位置只是放著別的東西。"
            + "關卡固定放在某處的物品，而不是從掉落表裡抽的，不受影響。\n\n"
            + HelpText.Head("當前禁用") + "\n"
            + "名單在伺服器上，你坐在主選單裡時會自動重新整理，最多每 30 分鐘一次——所以某件物品被禁或者被放開，都不需要你裝任何東西。\n\n"
            + HelpText.BlockedItemsList() + "\n\n"
            + HelpText.Muted("灰字是物品的內部名——禁用的依據就是它。想討論某一條，引用它。")
            + "\n\n"
            + HelpText.Head("覺得某件物品被禁得不對？") + " 說一聲——名單是手工維護的，而且本來就該很短。\n"
            + HelpText.Muted("1. 進 Discord：  discord.gg/exampleinvite") + "\n"
            + HelpText.Muted("2. 在 PEAK RANKED 帖子裡留言（進服之後帖子才會對你可見）：") + "\n"
            + HelpText.Muted("   discord.com/channels/100000000000000000/200000000000000000");
    }

    /// <summary>
    /// Static prose with no bound values or lists, closed by one Muted line.
    /// </summary>
    private static string BuiltWithAi()
    {
        return "這件事我選擇攤開說，因為這是個合理的疑問，也因為這裡沒有任何東西是藏著的。\n\n"
            + HelpText.Head("程式碼是誰寫的") + "\n"
            + "這個模組的程式碼是 AI 寫的。每一處改動都經過人閱讀、在遊戲裡測試，然後決定留下還是扔掉——但動手打字的是 AI。\n\n"
            + HelpText.Head("模組從哪兒來") + "\n"
            + "模式、規則、修正和分類都不是 AI 的主意。"
            + "它們來自開發者，也來自社群：大家在 Discord 裡提的要求、報的 bug，"
            + "爭論不休的路線和榜上分段。"
            + "AI 把這些變成能跑的程式碼——它不決定這個模組該是什麼樣。\n\n"
            + HelpText.Muted("如果這讓你不舒服：這裡沒有任何東西是藏著的，也沒有人逼你裝這個模組。");
    }

    /// <summary>
    /// Also the default text for any unknown index in Section. It embeds OverlayToggleKey, and the
    /// settings page names it quotes have to match the labels the settings menu uses.
    /// </summary>
    private static string Troubleshooting()
    {
        return HelpText.Head("我的成績不在榜上") + "\n"
            + "伺服器連不上時，成績會先存在本機、之後再補交。"
            + "在「設定 – 診斷」裡能看到還有多少條待上傳；也可以在那裡手動觸發上傳。\n\n"
            + HelpText.Head("幻影不見了") + "\n"
            + "它需要你自己在同一張地圖、同一模式下有一次跑完的記錄。死亡或放棄之後是沒有東西可錄的。\n\n"
            + HelpText.Head("隊友刷到的物品不一樣") + "\n"
            + "那說明你們遊戲版本不同，或者有人是從左邊那塊路牌開始的——那邊模組不干預物品分配。\n\n"
            + HelpText.Head("顯示不見了") + "\n"
            + "在主選單和機場，計時器是關著的——它跟著本局出現。"
            + "其他情況下按 " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " 可以把它開啟。"
            + "如果它滑出螢幕了，「設定 – 計時與 HUD，左上角」能幫上忙。\n\n"
            + HelpText.Head("確實壞掉了") + "\n"
            + "在「設定 – 診斷」裡，版本、伺服器和地圖集都在一起，"
            + "旁邊的按鈕會開啟放著日誌的那個資料夾。";
    }
}
