/*
 * Supplies the Chinese text of the help window as one string per section, chosen by an integer
 * index. Section dispatches to one private builder per topic; each builder joins literal text with
 * the results of HelpText's Head, Muted and Key helpers and, in a few sections, with values read
 * from Plugin's key entries or from HelpText's list builders. Nothing is cached and the class
 * keeps no state, so every call rebuilds the whole string, and a rebound key or a changed list
 * shows up the next time a section is requested.
 */
namespace RankedPeak.Localization;

/// <summary>
/// The HELP window's text in Chinese, one section per index.
/// </summary>
internal static class HelpTextZh
{
    /// <summary>
    /// Maps the index to a section builder. Indexes 0 through 12 each have their own arm, and the
    /// discard arm sends every other value, negatives and anything above 12 alike, to
    /// Troubleshooting. An out-of-range index therefore never throws but quietly shows the last
    /// section: 13 and -1 both return the troubleshooting text. The arm numbers are the only link
    /// between an index and its topic, so inserting or reordering a section shifts every later
    /// index.
    /// </summary>
    internal static string Section(int index) => index switch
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
        _ => Troubleshooting(),
    };

    /// <summary>
    /// Builds the landing section: the four modes, then the four current key bindings. Each binding
    /// is read through .Value when the method runs, so the text always shows the binding in force
    /// at the moment of the call.
    /// </summary>
    private static string Overview() =>
        "PEAK RANKED 把这座山变成了一条赛道。模组按速通规则给你计时，保证所有人爬的是同一座山、拿的是同一批物品，再把成绩送上全球排行榜。\n" +
        "\n" +
        HelpText.Head("右侧路牌上的四个模式") + "\n" +
        "•  " + HelpText.Head("每日杯") + " – 主模式。每天一座山，全世界都一样。计入你的段位。\n" +
        "•  " + HelpText.Head("1V1 幻影决斗") + " – 和别人录下来的那一局正面对决。计入你的段位。\n" +
        "•  " + HelpText.Head("速通") + " – 自由练习：种子、地图、路线都自己挑。不计段位。\n" +
        "•  " + HelpText.Head("实时竞速") + " – 几个人同时跑同一条路线。不计段位。\n" +
        "\n" +
        "最上面那块路牌显示你的段位，点开就是排行榜。最下面那块打开这个窗口。\n" +
        "\n" +
        HelpText.Head("你当前的按键") + "\n" +
        HelpText.Muted("计时器显示   " + HelpText.Key(Plugin.OverlayToggleKey.Value)) + "\n" +
        HelpText.Muted("设置   " + HelpText.Key(Plugin.SettingsMenuKey.Value)) + "\n" +
        HelpText.Muted("竞速窗口   " + HelpText.Key(Plugin.RaceMenuKey.Value) + "  （仅竞速进行中）") + "\n" +
        HelpText.Muted("放弃本局   " + HelpText.Key(Plugin.RunResetKey.Value));

    /// <summary>
    /// Reads no settings. The 17:00 UTC rollover is literal text and is not computed from, or kept
    /// in step with, any other value.
    /// </summary>
    private static string DailyCup() =>
        "每天一座山——同一张地图、同一个种子、同一批物品，全世界都一样。正是这一点，才让每日榜有可比性。\n" +
        "\n" +
        HelpText.Head("怎么开始") + "\n" +
        "点" + HelpText.Head("每日杯") + "路牌。模组从服务器取来当天的种子，直接把你送进关卡——跳过机场。\n" +
        "\n" +
        HelpText.Head("什么计入成绩") + "\n" +
        "•  计分的是你登顶的用时。\n" +
        "•  这局会计入你的 ELO 段位。\n" +
        "•  一天到 17:00 UTC 结束，之后岛就换了。主菜单右上角有换岛的倒计时。\n" +
        "•  跑完之后在结算里能看到你的名次，排行榜的每日杯下面也随时查得到。\n" +
        "\n" +
        HelpText.Muted("如果你死了或者中途退出关卡，这次尝试算作放弃——没有成绩。");

    /// <summary>
    /// Uses no key bindings or lists, so it returns the same text on every call.
    /// </summary>
    private static string GhostDuel() =>
        "和一个不必在线的真人对手比赛：你跑的是他录下来的那一局。\n" +
        "\n" +
        HelpText.Head("怎么开始") + "\n" +
        "点" + HelpText.Head("1V1 幻影决斗") + "路牌。模组会找一个 ELO 相近的对手，载入他的录像，把你俩放在同一种子上开跑。跑的过程中你能看见他就在旁边，是一个半透明的人形。\n" +
        "\n" +
        HelpText.Head("什么计入成绩") + "\n" +
        "•  先登顶的人赢。\n" +
        "•  跑完立刻结算 ELO。\n" +
        "•  要是没找到合适的对手，照样开跑——只是没有幻影。\n" +
        "\n" +
        HelpText.Muted("幻影碰不到你，也捡不了东西。它是个显示，不是玩家。");

    /// <summary>
    /// The option labels in the bullets are literal strings, not looked up, so they stay exactly as
    /// written here even if the labels shown elsewhere change.
    /// </summary>
    private static string Speedrun() =>
        "练习模式——同时也是你想往 speedrun.com 提交成绩时用的那个模式。\n" +
        "\n" +
        HelpText.Head("怎么开始") + "\n" +
        "点" + HelpText.Head("速通") + "路牌。窗口里可以设：\n" +
        "•  " + HelpText.Head("指定 / 随机") + " – 自己挑种子和地图，或者开跑那一刻现掷。\n" +
        "•  " + HelpText.Head("种子") + " – 同一个数字给出同一座山，物品也一样。\n" +
        "•  " + HelpText.Head("地图") + " – 轮换池里的某一座岛。\n" +
        "•  " + HelpText.Head("天阶等级") + " – 游戏难度。\n" +
        "•  " + HelpText.Head("路线") + " – 整座山，或者只跑某一段来练。\n" +
        "\n" +
        HelpText.Head("什么计入成绩") + "\n" +
        "•  不计 ELO——这个模式不影响你的段位。\n" +
        "•  成绩仍然会上速通榜，按地图、路线、游戏版本分开列。\n" +
        "\n" +
        HelpText.Muted("单独一段自成分类，永远不会和整趟攀登混在同一张榜里。");

    /// <summary>
    /// Reads RaceMenuKey and ClockToggleKey at call time. The revive figures (lying down for 10,
    /// 20, then 30 seconds, +0.10 curse per death, the run ending on the fifth death) are literal
    /// text only. No value in this method depends on them.
    /// </summary>
    private static string LiveRace() =>
        "几个人、同一条路线、同一秒出发。\n" +
        "\n" +
        HelpText.Head("怎么开始") + "\n" +
        "•  点" + HelpText.Head("实时竞速") + "路牌，把路线设好，按" + HelpText.Head("创建") + "。\n" +
        "•  你会拿到一个房间码。想参加的人在同一个窗口里输入它。\n" +
        "•  人到齐后倒计时开始——自动开始，或者由你作为创建者下令开始。\n" +
        "\n" +
        HelpText.Head("公平的起跑") + "\n" +
        "倒计时结束前，所有人的操作都是锁住的。没有这把锁，决定胜负的就成了加载速度：谁先读完谁就能先站好位。\n" +
        "\n" +
        HelpText.Head("竞速途中") + "\n" +
        "所有参加者的名次在右上角。按 " + HelpText.Key(Plugin.RaceMenuKey.Value) + " 可以把竞速窗口叫回来——房间码、参加者名单，以及退出。\n" +
        HelpText.Muted("这个键只在竞速进行中有效。每日杯或速通里，那个窗口没什么可做的。") + "\n" +
        "\n" + HelpText.Head("房主选项") + "\n" +
        "•  " + HelpText.Head("自动结束") + "：第一个人登顶之后开始的等待时间。时间一到，还留在山上的所有人一起结束——记为未完赛。\n" +
        "•  " + HelpText.Head("物品与危险") + "：给整场竞速开关物品和危险，就像游戏里的自定义冒险。改过任何东西，这场就变成私人局：成绩不上任何排行榜。服务器禁用的物品依旧禁用。\n" +
        "•  " + HelpText.Head("复活死亡的玩家") + "（在" + HelpText.Head("物品与危险") + "里，最上面）：死亡不会结束这局。你会在地上躺 10、20、然后 30 秒，然后在自己尸体处站起来——如果是从悬崖或岩浆里摔下去，则在最后一个安全点——物品都在，每次死亡 +0.10 诅咒，状态值上限被压住。第五次死亡才结束这局。竞速仍然公开，但带死亡的那一局不上榜。你躺着的时候别人看得见，长按互动键就是放弃：记未完赛，转入观战。存档旗和游戏里一样管用；变成骷髅复活回来也还是骷髅。\n" +
        "\n" +
        HelpText.Head("跑完之后") + "\n" +
        "没跑完的人按进度排在完赛者后面。观战某个人时，" + HelpText.Key(Plugin.ClockToggleKey.Value) + " 可以在你自己已定格的成绩和他的实时用时之间切换大时钟；每个幻影都带着自己的名字。\n" +
        "\n" +
        HelpText.Muted("不计 ELO——实时竞速是为了好玩，也是为了练手。");

    /// <summary>
    /// Reads OverlayToggleKey and RunResetKey at call time. The green and red split colours are
    /// written as &lt;color&gt; tags with fixed hex values directly in the string instead of
    /// through a HelpText helper, so they pass into the returned text exactly as typed.
    /// </summary>
    private static string Timing() =>
        HelpText.Head("计时什么时候开始") + "\n" +
        "你第一次操作的时候——也就是你能真正操控角色的那一刻。这也是 speedrun.com 计时的规则。游戏自己的起点大约早四秒，在飞入动画中间；从那里算，每个人的成绩都会莫名地长。\n" +
        HelpText.Muted("不是设置项——所有人同一个规则，因为排行榜只能比较用同一种量法量出来的成绩。") + "\n" +
        "\n" +
        HelpText.Head("什么时候停") + "\n" +
        "登顶时。死了就是死亡收场，离开关卡算放弃。两种都没有计分成绩。\n" +
        "\n" +
        HelpText.Head("它显示在哪") + "\n" +
        "计时面板跟着本局出现、跟着本局消失——在主菜单和机场，它只会显示你上一次尝试的状态。按 " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " 可以随时提前叫出来，也可以在跑的过程中藏起来。\n" +
        "\n" +
        HelpText.Head("PEAK RANKED 之外的对局") + "\n" +
        "用平时的方式开游戏——离线游玩、开房、进朋友的房间——模组不插手：不计时、不弹结算卡、什么也不记录。原版就是原版。\n" +
        "你要是还是想要那个时钟，可以在" + HelpText.Head("设置 – 对局与计分") + "里，把" + HelpText.Head("PEAK RANKED 之外的对局") + "那一行打开。这种成绩只留在你本机——它上不了榜，因为种子、地图和天阶不是我们设的，我们没法为它担保。\n" +
        "\n" +
        HelpText.Head("分段") + "\n" +
        "每到一个篝火都会记一次分段。计时面板把它们和对比局并排放，<color=#1B8449>绿色</color>是更快，<color=#BA322D>红色</color>是更慢。\n" +
        "\n" +
        HelpText.Head("对比的是什么") + "\n" +
        "对比对象永远是你在" + HelpText.Head("同一张地图、同一条路线") + "上的某一次成绩。别的山的时间没有意义：PEAK 每一座山都由不同的一组生物群系拼成。\n" +
        "那个分类里还没有跑完的记录时，会显示一条短横线而不是时间——宁可什么都不给，也不给一个毫无意义的数字。\n\n" +
        "默认是你在这个分类里的最好成绩。你也可以改成钉住某一局：打开排行榜，进" + HelpText.Head("我的记录") + "，点一行。计时面板上就会写" + HelpText.Head("对比（指定）") + "而不是" + HelpText.Head("对比（最佳）") + "，不会被误认成你的最好成绩。\n" +
        HelpText.Muted("在" + HelpText.Head("设置 – 对局与计分") + "里，那一行叫「对比对象」。") + "\n" +
        "\n" +
        HelpText.Head("放弃一局") + "\n" +
        HelpText.Key(Plugin.RunResetKey.Value) + " 键把计时归零，等下一次尝试。它" + HelpText.Head("不会") + "重载地图——山还是你离开时的样子。";

    /// <summary>
    /// Every tier bound is literal text. The ranges are contiguous: each starts one above the
    /// previous end (799 then 800, 1,199 then 1,200), and the last is open-ended from 2,400. By
    /// this text a rating of 1,200 falls in the third tier.
    /// </summary>
    private static string Elo() =>
        "ELO 是衡量你有多强的一个数字。赢下强的对手就涨，输给弱的对手就掉。\n" +
        "\n" +
        HelpText.Head("六个攀登段位") + "\n" +
        "•  侦察员   " + HelpText.Muted("最高 799") + "\n" +
        "•  徒步者   " + HelpText.Muted("800 – 1,199") + "\n" +
        "•  攀登者   " + HelpText.Muted("1,200 – 1,599") + "\n" +
        "•  登山家   " + HelpText.Muted("1,600 – 1,999") + "\n" +
        "•  夏尔巴   " + HelpText.Muted("2,000 – 2,399") + "\n" +
        "•  巅峰传奇   " + HelpText.Muted("2,400 起") + "\n" +
        "每个段位还有三个小级（I、II、III）。\n" +
        "\n" +
        HelpText.Head("定级") + "\n" +
        "前三次计分对局是定级局。还没跑完之前，段位牌上写的是「定级」而不是段位。\n" +
        "\n" +
        HelpText.Head("什么会影响段位") + "\n" +
        "•  " + HelpText.Head("每日杯") + " – 一天一次，ELO 给得多。\n" +
        "•  " + HelpText.Head("幻影决斗") + " – 每场给得少，但随时能打。\n" +
        "•  " + HelpText.Head("速通和实时竞速") + " – 一点都不给。";

    /// <summary>
    /// The replay and training keys (P, F, WASD, Space/Ctrl, right mouse) are typed as literal text
    /// and not read from Plugin, unlike the bindings in other sections, so rebinding anything does
    /// not change what this section shows. The default of 10 kept unfinished runs is likewise
    /// literal.
    /// </summary>
    private static string Ghosts() =>
        "幻影是一局攀登的录像：同一条路线、同一道走法，和你的计时同步播放。\n" +
        "\n" +
        HelpText.Head("你自己的最好成绩幻影") + "\n" +
        "只要你在同一模式再跑同一张地图，它就自动陪你跑。它来自你本机的录像，不从服务器来。\n" +
        "\n" +
        HelpText.Head("拿别人的幻影练") + "\n" +
        "在排行榜里点一行，然后按" + HelpText.Head("对战这个幻影") + "。模组会接管那一局的种子和地图，让你对着它开跑。\n" +
        HelpText.Muted("淡出的行点不了：那一局来自别的地图集，它的走法在当前游戏版本里会穿进石头里。") + "\n" +
        "\n" +
        HelpText.Head("幻影会显示什么（幻影 V2）") + "\n" +
        "幻影穿着那位玩家自己的服装和徽章，动作是真实的身体——手抓着岩壁、坠落、做表情。它用两只手拿着当时拿的东西，位置就在他拿的地方；他放置的东西——绳子、锁链、锚、岩钉、豆藤、气球——会以带名字的淡色全息形式出现。1.3 之前的录像还是按老样子播放。\n" +
        "\n" +
        HelpText.Head("回放") + "\n" +
        "在排行榜或" + HelpText.Head("我的记录") + "里选一行，按" + HelpText.Head("回放") + "。你会落在那一座山上，自己不带任何一局：底下一条时间轴（P 播放/暂停，方向键跳跃和改速度，F 跟随幻影），自由镜头（WASD、空格/Ctrl、鼠标右键环视），左上角是他的计时，右上角是他的背包。你没跑完的局（死了、退出）也留着，标为未完赛——默认留最近 10 局，见「设置 – 回放与训练」。\n" +
        "\n" +
        HelpText.Head("训练里暂停和倒回") + "\n" +
        "在幻影训练里，" + HelpText.Head("P") + " 会冻住你、你的时钟和整个世界；幻影可以在时间轴上拖动。下面那条紫色滑条是你：把它拖回去，再按" + HelpText.Head("从……重开") + "，就会带着当时的体力、状态效果和整个背包回到那个位置——最远回到你上一个篝火。两条滑条解除联动可以把幻影挪到你旁边；" + HelpText.Head("实时") + "把它放回你的时钟上。\n" +
        "\n" +
        HelpText.Head("同种子，同天气") + "\n" +
        "下雨、暴雪、大风、龙卷风，以及昼夜时刻，都跟着种子和你的用时走。同一个种子上的人，会在同一秒遇到同一场暴风雪。\n" +
        "\n" +
        HelpText.Muted("显示人数和不透明度在「设置 – 幻影与回放」里。同一页还能设同时以人形出现多少名实时对手——不过有没有人形，由那场竞速的房主决定。");

    /// <summary>
    /// Static text with no settings or lists. The filter rule it describes, by biome name rather
    /// than segment number, is stated here only and is not enforced by this method.
    /// </summary>
    private static string Leaderboards() =>
        "排行榜从右边架子最上面那块路牌打开。里面有三种视图。\n" +
        "\n" +
        "•  " + HelpText.Head("ELO 排名") + " – 谁是最强的攀登者。\n" +
        "•  " + HelpText.Head("每日杯") + " – 今天这座山上的用时，也可以看历史全部。\n" +
        "•  " + HelpText.Head("速通") + " – 所有跑得快的局，也就是 speedrun.com 的视角。\n" +
        "\n" +
        HelpText.Head("为什么分开分类") + "\n" +
        "只有路线一样，时间才有意义。所以速通视图按这些分开：\n" +
        "•  " + HelpText.Head("地图") + " – 每一座岛都是不同的山。\n" +
        "•  " + HelpText.Head("路线") + " – 整座山，或者单独一段。一段只花掉一小部分时间；混在一起，这张榜就不再是排名了。\n" +
        "•  " + HelpText.Head("游戏版本") + " – 一次更新可能改动这座山。默认只显示你自己的版本；需要时可以把全部版本混在一起。\n" +
        "\n" +
        HelpText.Muted("分段是按生物群系的名字筛的，不是按编号：第 2 段在一座岛上是雨林，在下一座岛上就是森林。");

    /// <summary>
    /// Built entirely from literal text and helper calls. The two numbered contact lines are the
    /// same literal strings that appear at the end of BlockedItems, so editing one copy leaves the
    /// other unchanged unless both are edited.
    /// </summary>
    private static string Fairness() =>
        "排行榜的价值，恰好等于大家愿意给它的信任。所以这里把话说明白：计分对局里模组做了什么，以及没做什么。\n" +
        "\n" + HelpText.Head("会记录什么") + "\n" +
        "计分对局进行中，模组每秒两次记录你上山走的路径、你身上带的东西，以及体力和状态条的走势。这也就是你幻影的素材来源。除此之外，它还会记下一些游戏状态信号用于公平性检查：有没有数值以游戏本身不可能产生的方式变动。\n" +
        "\n" +
        HelpText.Head("不会记录什么") + "\n" +
        "•  游戏进程之外的一切都不碰。不读文件、不截图、不列你运行的程序、不记录按键。\n" +
        "•  原版对局里什么都不做。从左边那块路牌开始，模组只给你计时。\n" +
        "\n" +
        HelpText.Head("哪些模组可以运行") + "\n" +
        "在计分对局里——凡是从" + HelpText.Head("右侧") + "路牌开始的——只有白名单上的模组保持启用。其他模组在对局期间一律关闭，你回到主菜单的那一刻就恢复。这样榜上每个人都是在同样条件下爬的，也没人需要事后证明自己的模组无害。" + HelpText.Head("允许的模组") + "那一章列出了当前名单。\n" +
        "\n" +
        "计分对局之外什么都不动：从左边路牌开始，你的配置怎么装的就怎么跑。\n" +
        "\n" + HelpText.Head("哪些物品可以刷出来") + "\n" +
        "有少数几件物品是让你跳过一段路，而不是爬过去。凡是从右侧路牌开始的对局，这些东西都会从掉落里拿掉——不是从你游戏里删掉，只是不会抽到。是哪些、为什么，在" + HelpText.Head("禁用物品") + "那一章；名单来自服务器，不用更新模组就能变。\n" +
        "\n" + HelpText.Head("你的模组不在名单上？") + " 说一声——名单是手工维护的，外观类和便利类的模组本来就该在里面。\n" +
        HelpText.Muted("1. 进 Discord：  discord.gg/example-invite") + "\n" +
        HelpText.Muted("2. 在 PEAK RANKED 帖子里留言（进服之后帖子才会对你可见）：") + "\n" +
        HelpText.Muted("   discord.com/channels/000000000000000000/000000000000000000") + "\n" +
        "\n" +
        HelpText.Head("惹眼的成绩会怎么样") + "\n" +
        "它从来不会被直接判掉——而是被单独留出来，由人来看。误杀一次诚实成绩，比晚一次审核才抓到作弊更糟。凡是阈值靠标定、而非绝对的地方，结算卡上会写" + HelpText.Muted("审核中") + "，让你知道你的成绩在检查中，而不是丢了。";

    /// <summary>
    /// Calls HelpText.AllowedModsList() each time the section is built and inserts whatever it
    /// returns between the fixed header and the footnote. The 30-minute refresh figure is literal
    /// text.
    /// </summary>
    private static string AllowedMods() =>
        "在计分对局里——凡是从" + HelpText.Head("右侧") + "路牌开始的——只有这份名单上的模组保持启用。其他模组一律关闭，直到你回到主菜单。理由写在" + HelpText.Head("公平竞技") + "那一章。\n" +
        "\n" +
        HelpText.Head("当前名单") + "\n" +
        "名单在服务器上手工维护，你坐在主菜单里时会自动刷新，最多每 30 分钟一次。\n" +
        "\n" +
        HelpText.AllowedModsList() + "\n" +
        "\n" +
        HelpText.Muted("名字前面有标记，说明你装了那个模组；灰字是它的标识符。有些条目是 Harmony ID，对应不上任何插件名。少了你的模组？" + HelpText.Head("公平竞技") + "里写了怎么加。");

    /// <summary>
    /// Mirrors AllowedMods: HelpText.BlockedItemsList() is called at build time and its result is
    /// inserted in the middle of the section. The trailing contact lines duplicate those in
    /// Fairness.
    /// </summary>
    private static string BlockedItems() =>
        "有少数几件物品是越过一段路，而不是爬过那段路——它们直接把你带过本来该靠本事挣来的一段。这些物品会从 PEAK RANKED 开始的对局掉落里拿掉，好让一个快成绩说明的是攀登，而不是正好有东西躺在箱子里。\n" +
        "\n" + HelpText.Head("在哪些情况下生效") + "\n" +
        "凡是从" + HelpText.Head("右侧") + "路牌开始的对局——每日杯、幻影决斗、速通、实时竞速都一样。从" + HelpText.Head("左侧") + "路牌开始就什么都不动：你的游戏刷的还是它一直刷的那些。\n" +
        "\n" + HelpText.Head("怎么实现的") + "\n" +
        "被禁的物品在填充山体之前就从掉落表里移除了。它不是事后删除，跑的过程中也不会有东西从你手里消失——那个位置只是放着别的东西。关卡固定放在某处的物品，而不是从掉落表里抽的，不受影响。\n" +
        "\n" + HelpText.Head("当前禁用") + "\n" +
        "名单在服务器上，你坐在主菜单里时会自动刷新，最多每 30 分钟一次——所以某件物品被禁或者被放开，都不需要你装任何东西。\n" +
        "\n" +
        HelpText.BlockedItemsList() + "\n" +
        "\n" + HelpText.Muted("灰字是物品的内部名——禁用的依据就是它。想讨论某一条，引用它。") + "\n" +
        "\n" + HelpText.Head("觉得某件物品被禁得不对？") + " 说一声——名单是手工维护的，而且本来就该很短。\n" +
        HelpText.Muted("1. 进 Discord：  discord.gg/example-invite") + "\n" +
        HelpText.Muted("2. 在 PEAK RANKED 帖子里留言（进服之后帖子才会对你可见）：") + "\n" +
        HelpText.Muted("   discord.com/channels/000000000000000000/000000000000000000");

    /// <summary>
    /// Static text only, with no key or list lookups.
    /// </summary>
    private static string BuiltWithAi() =>
        "这件事我选择摊开说，因为这是个合理的疑问，也因为这里没有任何东西是藏着的。\n" +
        "\n" + HelpText.Head("代码是谁写的") + "\n" +
        "这个模组的代码是 AI 写的。每一处改动都经过人阅读、在游戏里测试，然后决定留下还是扔掉——但动手打字的是 AI。\n" +
        "\n" + HelpText.Head("模组从哪儿来") + "\n" +
        "模式、规则、修正和分类都不是 AI 的主意。它们来自开发者，也来自社区：大家在 Discord 里提的要求、报的 bug，争论不休的路线和榜上分段。AI 把这些变成能跑的代码——它不决定这个模组该是什么样。\n" +
        "\n" + HelpText.Muted("如果这让你不舒服：这里没有任何东西是藏着的，也没有人逼你装这个模组。");

    /// <summary>
    /// Also reached by the discard arm of Section for any unknown index. Only OverlayToggleKey is
    /// read, at call time; the menu paths it points to are literal text.
    /// </summary>
    private static string Troubleshooting() =>
        HelpText.Head("我的成绩不在榜上") + "\n" +
        "服务器连不上时，成绩会先存在本机、之后再补交。在「设置 – 诊断」里能看到还有多少条待上传；也可以在那里手动触发上传。\n" +
        "\n" +
        HelpText.Head("幻影不见了") + "\n" +
        "它需要你自己在同一张地图、同一模式下有一次跑完的记录。死亡或放弃之后是没有东西可录的。\n" +
        "\n" +
        HelpText.Head("队友刷到的物品不一样") + "\n" +
        "那说明你们游戏版本不同，或者有人是从左边那块路牌开始的——那边模组不干预物品分配。\n" +
        "\n" +
        HelpText.Head("显示不见了") + "\n" +
        "在主菜单和机场，计时器是关着的——它跟着本局出现。其他情况下按 " + HelpText.Key(Plugin.OverlayToggleKey.Value) + " 可以把它打开。如果它滑出屏幕了，「设置 – 计时与 HUD，左上角」能帮上忙。\n" +
        "\n" +
        HelpText.Head("确实坏掉了") + "\n" +
        "在「设置 – 诊断」里，版本、服务器和地图集都在一起，旁边的按钮会打开放着日志的那个文件夹。";
}
