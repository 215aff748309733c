/*
 * Builds the Korean text of each help-guide section on request, one string per call, chosen by a
 * numeric index. Section passes the index to one private builder per topic. Each builder joins
 * literal Korean prose with pieces from the HelpText formatting helpers (Head, Muted, Key). Where
 * a hotkey is named, it reads the current binding from Plugin's config entries, so a rebind shows
 * up the next time the page is built. Two sections insert lists taken from HelpText and show fixed
 * notices when those lists are empty. Nothing here is cached, so every call rebuilds the whole
 * string.
 */
namespace RankedPeak.Localization;

/// <summary>
/// Korean translations of <c>HelpText</c>, the player guide.
/// </summary>
internal static class HelpTextKo
{
    /// <summary>
    /// Returns the page for the given index. Indices 0 to 12 map to fixed topics in guide order.
    /// Every other int, including 13, negatives and anything larger, falls to Troubleshooting, so
    /// any value yields a string. For example, Section(5) returns the timing page and Section(99)
    /// returns the troubleshooting page.
    /// </summary>
    internal static string Section(int index)
    {
        // Reordering these arms changes which text each index returns. A new topic needs its own
        // number ahead of the discard arm, because the discard arm already catches every index not
        // listed.
        return index switch
        {
            0 => Overview(), 1 => DailyCup(), 2 => GhostDuel(), 3 => Speedrun(), 4 => LiveRace(), 5 => Timing(),
            6 => Elo(), 7 => Ghosts(), 8 => Leaderboards(), 9 => Fairness(), 10 => AllowedMods(), 11 => BlockedItems(),
            12 => BuiltWithAi(), _ => Troubleshooting(),
        };
    }

    /// <summary>
    /// Mode summaries followed by a hotkey table. The four Key calls read Plugin's config values
    /// while the string is being built, so a changed binding appears on the next build. The
    /// race-window line adds a muted note that the key works only during a race.
    /// </summary>
    static string Overview() =>
        "PEAK RANKED는 산을 레이스 트랙으로 바꿔 줘요. 모드가 스피드런 규칙에 따라 런 시간을 재고, " +
        "모두가 같은 아이템으로 같은 산을 오르게 하며, 결과를 전 세계 리더보드에 올려요.\n\n" +
        $"{HelpText.Head("오른쪽 표지판의 네 가지 모드")}\n" +
        $"•  {HelpText.Head("DAILY CUP")} - 메인 모드예요. 하루에 산 하나, 모두에게 똑같아요. 랭크에 반영돼요.\n" +
        $"•  {HelpText.Head("1V1 GHOST DUEL")} - 다른 플레이어가 녹화한 런과 1대1로 겨뤄요. 랭크에 반영돼요.\n" +
        $"•  {HelpText.Head("SPEEDRUN")} - 자유 연습이에요. 시드, 맵, 루트를 직접 골라요. 랭크에 반영되지 않아요.\n" +
        $"•  {HelpText.Head("LIVE RACE")} - 여러 명이 같은 루트를 동시에 달려요. 랭크에 반영되지 않아요.\n\n" +
        "맨 위 표지판은 내 랭크를 보여 주고 리더보드를 열어요. 맨 아래 표지판은 이 창을 열어요.\n\n" +
        $"{HelpText.Head("현재 단축키")}\n" +
        $"{HelpText.Muted("타이머 표시")}   {HelpText.Key(Plugin.OverlayToggleKey.Value)}\n" +
        $"{HelpText.Muted("설정")}   {HelpText.Key(Plugin.SettingsMenuKey.Value)}\n" +
        $"{HelpText.Muted("레이스 창")}   {HelpText.Key(Plugin.RaceMenuKey.Value)}{HelpText.Muted("  (레이스 중에만)")}\n" +
        $"{HelpText.Muted("런 취소")}   {HelpText.Key(Plugin.RunResetKey.Value)}";

    /// <summary>
    /// Daily Cup page, built only from literals and the Head/Muted helpers, so it depends on no
    /// runtime state. The daily reset time in UTC is fixed text rather than a computed value, so a
    /// schedule change means editing this string.
    /// </summary>
    static string DailyCup() =>
        "하루에 산 하나 - 전 세계 모두에게 같은 맵, 같은 시드, 같은 아이템이에요. 바로 그래서 일일 리더보드끼리 비교할 수 있어요.\n\n" +
        $"{HelpText.Head("진행 방식")}\n" +
        "DAILY CUP 표지판을 클릭하세요. 모드가 서버에서 오늘의 시드를 받아 와서 바로 레벨로 보내 줘요. 공항은 건너뛰어요.\n\n" +
        $"{HelpText.Head("무엇이 기록되나요")}\n" +
        "•  정상까지 걸린 시간이 점수가 돼요.\n" +
        "•  이 런은 ELO 랭크에 반영돼요.\n" +
        "•  하루는 17:00 UTC까지이고, 그 후 섬이 바뀌어요. 바뀔 때까지 남은 시간은 메인 메뉴 오른쪽 위에 나와요.\n" +
        "•  내 순위는 런이 끝난 뒤 결과 화면에서, 그리고 언제든 리더보드의 DAILY CUP에서 볼 수 있어요.\n\n" +
        HelpText.Muted("죽거나 레벨을 일찍 나가면 그 시도는 중단된 것으로 처리돼요 - 기록된 시간은 없어요.");

    /// <summary>
    /// Ghost Duel page, static text. The closing muted line says the ghost cannot touch the player
    /// or pick anything up.
    /// </summary>
    static string GhostDuel() =>
        "온라인이 아니어도 되는 실제 상대와의 레이스예요. 상대가 녹화해 둔 시도와 겨루는 거예요.\n\n" +
        $"{HelpText.Head("진행 방식")}\n" +
        "1V1 GHOST DUEL 표지판을 클릭하세요. 모드가 ELO가 비슷한 상대를 찾아 그 녹화를 불러오고, 두 사람을 같은 시드로 출발시켜요. " +
        "런 중에는 상대가 내 옆에 반투명한 모습으로 보여요.\n\n" +
        $"{HelpText.Head("무엇이 기록되나요")}\n" +
        "•  먼저 정상에 오른 쪽이 이겨요.\n" +
        "•  ELO는 런이 끝나자마자 정산돼요.\n" +
        "•  알맞은 상대를 찾지 못해도 런은 그대로 시작돼요 - 고스트만 없을 뿐이에요.\n\n" +
        HelpText.Muted("고스트는 나를 건드릴 수 없고 아무것도 주울 수 없어요. 플레이어가 아니라 표시일 뿐이에요.");

    /// <summary>
    /// Speedrun page describing the options in the sign's setup window (fixed or random, seed, map,
    /// ascent level, route). All of it is static, and it notes that a single section is ranked
    /// apart from full climbs.
    /// </summary>
    static string Speedrun() =>
        "연습 모드이면서, speedrun.com에 제출하고 싶은 기록을 위한 모드이기도 해요.\n\n" +
        $"{HelpText.Head("진행 방식")}\n" +
        "SPEEDRUN 표지판을 클릭하면 창이 열리고, 여기서 다음을 설정해요.\n" +
        $"•  {HelpText.Head("고정 또는 랜덤")} - 시드와 맵을 직접 고르거나, 시작할 때 무작위로 정해요.\n" +
        $"•  {HelpText.Head("시드")} - 같은 숫자면 같은 아이템이 있는 같은 산이 나와요.\n" +
        $"•  {HelpText.Head("맵")} - 로테이션에 있는 섬 중 하나예요.\n" +
        $"•  {HelpText.Head("오르막 레벨")} - 게임의 난이도예요.\n" +
        $"•  {HelpText.Head("루트")} - 산 전체, 또는 연습할 구간 하나예요.\n\n" +
        $"{HelpText.Head("무엇이 기록되나요")}\n" +
        $"•  ELO 없음 - 이 모드는 랭크를 바꾸지 않아요.\n" +
        $"•  그래도 시간은 스피드런 리더보드에 올라가요. 맵, 루트, 게임 버전별로 나뉘어요.\n\n" +
        HelpText.Muted("구간 하나는 별도의 카테고리이고, 전체 등반과 한 목록에 섞이지 않아요.");

    /// <summary>
    /// Live Race page, the longest section. It mixes static prose with two live key lookups:
    /// RaceMenuKey for reopening the race window and ClockToggleKey for switching the spectator
    /// clock. The create-race label is joined with plain + instead of interpolation, which gives
    /// the same result inside this concatenation. The revive timings, the curse amount and the
    /// fifth-death limit are literal text, not values read from configuration.
    /// </summary>
    static string LiveRace() =>
        "여러 명이, 같은 루트를, 동시에 출발해요.\n\n" +
        $"{HelpText.Head("진행 방식")}\n" +
        "•  LIVE RACE 표지판을 클릭하고 루트를 정한 뒤 " + HelpText.Head("레이스 만들기") + "를 누르세요.\n" +
        "•  코드를 받아요. 참가하고 싶은 사람은 같은 창에 그 코드를 입력하면 돼요.\n" +
        "•  모두 모이면 카운트다운이 시작돼요 - 자동으로, 또는 만든 사람인 내가 신호를 줄 때요.\n\n" +
        $"{HelpText.Head("공정한 출발")}\n" +
        "카운트다운이 끝날 때까지 모두의 조작이 잠겨요. 이 잠금이 없으면 로딩 시간이 레이스를 좌우할 거예요. " +
        $"먼저 로딩이 끝난 사람이 벌써 자리를 잡고 있을 테니까요.\n\n" +
        $"{HelpText.Head("레이스 중")}\n" +
        $"모든 참가자의 순위는 오른쪽 위에 있어요. {HelpText.Key(Plugin.RaceMenuKey.Value)} 키로 레이스 창을 다시 불러올 수 있어요 - 코드, 참가자 목록, 나가는 방법이 있어요.\n" +
        $"{HelpText.Muted("이 키는 레이스가 진행 중일 때만 작동해요. Daily Cup이나 Speedrun에서는 이 창에서 할 일이 없으니까요.")}\n\n" +
        $"{HelpText.Head("호스트 옵션")}\n" +
        $"•  {HelpText.Head("자동 종료")}: 첫 스카우트가 정상에 도착하면 시작되는 대기 시간이에요. 시간이 다 되면 아직 산에 있는 모두에게 레이스가 끝나고, 그들은 DNF로 처리돼요.\n" +
        $"•  {HelpText.Head("아이템 & 위험 요소")}: 게임의 커스텀 런처럼 레이스 전체의 아이템과 위험 요소를 켜거나 꺼요. 무엇이든 바꾸면 레이스가 비공개가 되어 시간이 리더보드에 올라가지 않아요. 서버가 막은 아이템은 계속 막혀 있어요.\n" +
        $"•  {HelpText.Head("죽은 플레이어 부활")} (아이템 & 위험 요소 맨 위): 죽어도 런이 끝나지 않아요. " +
        "10초, 20초, 그다음 30초 동안 쓰러져 있다가 내 몸이 있던 자리에서 일어나요 - 허공이나 용암에 떨어졌다면 마지막으로 안전했던 자리에서요. " +
        "아이템은 그대로이고, 죽을 때마다 저주 +0.10, 상태 수치는 상한이 걸려요. " +
        "다섯 번째로 죽으면 런이 끝나요. 레이스는 공개로 남지만 죽은 적이 있는 런은 등재되지 않아요. " +
        "쓰러져 있는 동안 다른 사람들도 볼 수 있고, 상호작용을 길게 누르면 포기해요 - DNF가 되고 관전으로 넘어가요. " +
        "체크포인트 깃발은 게임과 똑같이 작동하고, 해골(뼈의 서)은 해골인 채로 다시 일어나요.\n\n" +
        $"{HelpText.Head("완주 후")}\n" +
        $"완주하지 못한 사람은 얼마나 멀리 갔는지에 따라 완주자 뒤에 배치돼요. 다른 사람을 관전하는 동안 {HelpText.Key(Plugin.ClockToggleKey.Value)} 키로 큰 시계를 내 멈춘 시간과 그 사람의 실시간 시간 사이에서 바꿀 수 있어요. 모든 고스트에는 이름이 붙어 있어요.\n\n" +
        HelpText.Muted("ELO 없음 - 라이브 레이스는 재미와 연습을 위한 거예요.");

    /// <summary>
    /// Timing page. The faster and slower split colours are written as raw rich-text color tags in
    /// the literal instead of going through a helper, so each opening tag needs its closing tag for
    /// the words to render as intended. OverlayToggleKey and RunResetKey are read live, and the
    /// roughly four-second lead-in is literal text.
    /// </summary>
    static string Timing() =>
        $"{HelpText.Head("시계가 시작되는 때")}\n" +
        "첫 입력을 할 때, 즉 캐릭터를 실제로 조작할 수 있게 되는 순간이에요. speedrun.com도 같은 규칙으로 시간을 재요. " +
        "게임 자체의 시작은 약 4초 더 이른, 비행기로 날아오는 연출 한가운데예요. 거기서부터 재면 모든 시간이 쓸데없이 길어져요.\n" +
        $"{HelpText.Muted("설정이 아니에요 - 모두에게 같은 규칙이 적용돼요. 같은 방식으로 잰 런끼리만 리더보드에서 비교할 수 있으니까요.")}\n\n" +
        $"{HelpText.Head("멈추는 때")}\n" +
        "정상에서요. 죽으면 런은 사망으로 끝나고, 레벨을 나가면 중단으로 처리돼요. 두 경우 모두 기록된 시간은 없어요.\n\n" +
        $"{HelpText.Head("표시 위치")}\n" +
        "표시는 런과 함께 나타나고 런과 함께 사라져요 - 메인 메뉴나 공항에서는 지난 시도의 상태만 보여 줄 테니까요. " +
        $"{HelpText.Key(Plugin.OverlayToggleKey.Value)} 키로 언제든 미리 띄우거나, 런 중에 숨길 수 있어요.\n\n" +
        $"{HelpText.Head("PEAK RANKED 밖의 런")}\n" +
        $"평소처럼 게임을 시작하면 - 오프라인 플레이, 게임 호스트, 친구 로비 참가 - 모드는 끼어들지 않아요. 타이머도, 결과 카드도, 기록도 없어요. 바닐라는 바닐라 그대로예요.\n" +
        $"그래도 거기서 시계를 쓰고 싶다면 {HelpText.Head("설정 - 런 & 점수")}의 {HelpText.Head("PEAK RANKED 밖의 런")} 항목에서 켜세요. " +
        "이런 시간은 내 컴퓨터에만 남아요. 시드, 맵, 오르막을 우리가 정한 게 아니라서 보증할 수 없으니 리더보드에는 올라갈 수 없어요.\n\n" +
        $"{HelpText.Head("스플릿")}\n" +
        "모닥불에 도착할 때마다 스플릿이 찍혀요. 타이머 패널은 이를 비교 런과 나란히 보여 줘요 - <color=#1B8449>초록색</color>은 더 빠름, <color=#BA322D>빨간색</color>은 더 느림이에요.\n\n" +
        $"{HelpText.Head("무엇과 비교하나요")}\n" +
        $"비교 대상은 항상 {HelpText.Head("같은 맵, 같은 루트")}에서 달린 내 런 중 하나예요. 다른 산의 시간은 목표가 될 수 없어요. PEAK는 산마다 다른 바이옴 조합으로 만들거든요.\n" +
        "아직 완주한 런이 없으면 시간 대신 대시가 표시돼요 - 아무 의미 없는 숫자보다는 아무것도 없는 게 나으니까요.\n\n" +
        $"기본값은 그 카테고리의 내 최고 기록이에요. 대신 특정 런을 고정할 수도 있어요. 리더보드를 열고 {HelpText.Head("내 런")}으로 가서 한 줄을 클릭하세요. " +
        $"그러면 타이머 패널에 {HelpText.Head("비교 (PB)")} 대신 {HelpText.Head("비교 (선택)")}이 표시되어, 내 최고 기록과 헷갈리지 않아요.\n" +
        $"{HelpText.Muted("설정 - 런 & 점수의 비교 런 항목에서 바꿀 수 있어요.")}\n\n" +
        $"{HelpText.Head("런 취소")}\n" +
        $"{HelpText.Key(Plugin.RunResetKey.Value)} 키는 시계를 0으로 되돌리고 새 시도를 기다려요. 맵을 다시 불러오지는 {HelpText.Head("않아요")} - 산은 떠날 때 모습 그대로 남아 있어요.";

    /// <summary>
    /// Elo page. The rank bands (up to 799, then 400-point steps from 800 up to 2,400 and above)
    /// are literal text, not computed from a rating table, so they change only when this string is
    /// edited. For example, a rating of 1,650 falls in the fourth listed band, ALPINIST.
    /// </summary>
    static string Elo() =>
        "ELO는 내 실력을 나타내는 숫자 하나예요. 강한 상대를 이기면 오르고, 약한 상대에게 지면 내려가요.\n\n" +
        $"{HelpText.Head("여섯 가지 등반가 랭크")}\n" +
        $"•  SCOUT   {HelpText.Muted("799까지")}\n" +
        $"•  HIKER   {HelpText.Muted("800 - 1,199")}\n" +
        $"•  CLIMBER   {HelpText.Muted("1,200 - 1,599")}\n" +
        $"•  ALPINIST   {HelpText.Muted("1,600 - 1,999")}\n" +
        $"•  SHERPA   {HelpText.Muted("2,000 - 2,399")}\n" +
        $"•  PEAK LEGEND   {HelpText.Muted("2,400부터")}\n" +
        "각 랭크에는 세 개의 하위 단계(I, II, III)가 있어요.\n\n" +
        $"{HelpText.Head("배치")}\n" +
        "처음 기록되는 세 런은 배치 런이에요. 이 세 런을 마칠 때까지 랭크 표지판에는 랭크 대신 배치가 표시돼요.\n\n" +
        $"{HelpText.Head("랭크를 움직이는 것")}\n" +
        $"•  {HelpText.Head("Daily Cup")} - ELO가 크게 움직여요. 하루에 한 번.\n" +
        $"•  {HelpText.Head("Ghost Duel")} - 결투당 ELO는 적지만, 언제든 할 수 있어요.\n" +
        $"•  {HelpText.Head("Speedrun과 Live Race")} - 전혀 없어요.";

    /// <summary>
    /// Ghosts page covering personal-best ghosts, training against others, replay and pause/rewind.
    /// The control letters in the replay and training paragraphs (P, F, WASD) are literal text and
    /// are not read from Plugin's key settings, unlike the hotkeys on the other pages.
    /// </summary>
    static string Ghosts() =>
        "고스트는 등반을 녹화한 기록이에요. 같은 경로, 같은 동선을 내 시간에 맞춰 그대로 재생해요.\n\n" +
        $"{HelpText.Head("내 최고 기록 고스트")}\n" +
        $"같은 맵을 같은 모드로 다시 플레이하면 자동으로 함께 달려요. 서버가 아니라 내 컴퓨터에 저장된 녹화에서 불러와요.\n\n" +
        $"{HelpText.Head("다른 사람의 고스트와 훈련하기")}\n" +
        $"리더보드에서 한 줄을 클릭하고 {HelpText.Head("이 고스트와 훈련")}을 누르세요. 모드가 그 런의 시드와 맵을 그대로 가져와서 그 고스트와 함께 출발시켜 줘요.\n" +
        $"{HelpText.Muted("흐리게 표시된 줄은 클릭할 수 없어요. 다른 맵 세트에서 나온 런이라 이 게임 버전에서는 동선이 바위를 뚫고 지나가거든요.")}\n\n" +
        $"{HelpText.Head("고스트가 보여주는 것 (고스트 V2)")}\n" +
        $"고스트는 플레이어의 의상과 배지를 그대로 입고, 실제 몸 동작으로 움직여요. 바위를 잡은 손, 넘어짐, 이모트까지요. " +
        $"아이템은 플레이어가 들었던 자리에서 두 손으로 들고, 설치한 것 - 로프, 체인, 앵커, 피톤, 콩나무 덩굴, 풍선 - 은 이름이 붙은 색깔 홀로그램으로 나타나요. " +
        $"1.3 이전의 런은 예전 방식으로 재생돼요.\n\n" +
        $"{HelpText.Head("리플레이")}\n" +
        $"리더보드나 내 런에서 한 줄을 고르고 {HelpText.Head("리플레이")}를 누르세요. 내 런 없이 그 산에 도착해요. " +
        $"아래에는 타임라인 (P 재생/일시정지, 방향키로 이동과 속도, F로 고스트 따라가기), 자유 카메라 (WASD, 스페이스/Ctrl, 오른쪽 마우스로 둘러보기), 왼쪽 위에는 그의 타이머, 오른쪽 위에는 그의 인벤토리가 보여요. " +
        $"끝내지 못한 런 (사망, 나감) 도 DNF 표시와 함께 남아요 - 기본은 최근 10개, 설정 - 리플레이 & 훈련에서 바꿀 수 있어요.\n\n" +
        $"{HelpText.Head("훈련에서 일시정지와 되감기")}\n" +
        $"고스트 훈련에서 {HelpText.Head("P")}를 누르면 나와 내 시계, 세상이 멈춰요. 고스트는 타임라인에서 움직일 수 있어요. " +
        $"아래의 보라색 슬라이더가 나예요. 뒤로 끌고 {HelpText.Head("…부터 다시")}를 누르면 그때의 스태미나, 상태 이상, 인벤토리 그대로 그 자리로 돌아가요. 마지막 모닥불까지 가능해요. " +
        $"슬라이더를 따로 두면 고스트를 내 옆으로 옮길 수 있고, {HelpText.Head("라이브")}는 고스트를 다시 내 시계에 맞춰요.\n\n" +
        $"{HelpText.Head("같은 시드, 같은 날씨")}\n" +
        "비, 눈보라, 바람, 토네이도와 시간대는 시드와 내 진행 시간을 따라가요. 같은 시드라면 모두가 같은 초에 같은 폭풍을 만나요.\n\n" +
        $"{HelpText.Muted("표시 여부와 불투명도는 설정 - 고스트 & 리플레이에서 바꿀 수 있어요. 같은 페이지에서 실시간 라이벌을 한 번에 몇 명까지 모습으로 보여줄지도 정해요. 다만 모습을 보여줄지 자체는 레이스 호스트가 결정해요.")}";

    /// <summary>
    /// Leaderboards page, static. It explains why speedrun results are split by map, route and game
    /// version, and why sections are filtered by biome name rather than number.
    /// </summary>
    static string Leaderboards() =>
        "리더보드는 오른쪽 기둥 맨 위 표지판에서 열어요. 세 가지 보기가 있어요.\n\n" +
        $"•  {HelpText.Head("Elo 순위")} - 누가 가장 강한 등반가인지.\n" +
        $"•  {HelpText.Head("DAILY CUP")} - 오늘 산의 기록, 원하면 역대 기록도 함께.\n" +
        $"•  {HelpText.Head("SPEEDRUN")} - 모든 빠른 런, speedrun.com 방식의 보기.\n\n" +
        $"{HelpText.Head("카테고리를 나누는 이유")}\n" +
        "기록은 루트가 같을 때만 의미가 있어요. 그래서 스피드런 보기는 다음 기준으로 나눠요.\n" +
        $"•  {HelpText.Head("맵")} - 섬마다 다른 산이에요.\n" +
        $"•  {HelpText.Head("루트")} - 산 전체 또는 한 구간. 구간은 시간이 훨씬 짧아서, 섞어 버리면 더 이상 순위표라고 할 수 없어요.\n" +
        $"•  {HelpText.Head("게임 버전")} - 업데이트로 산이 바뀔 수 있어요. 기본적으로 내 버전만 보이고, 원하면 모든 버전을 섞어서 볼 수 있어요.\n\n" +
        HelpText.Muted("구간은 번호가 아니라 바이옴 이름으로 걸러져요. 구간 2가 어떤 섬에서는 TROPICS이고 다음 섬에서는 ROOTS예요.");

    /// <summary>
    /// Fair-play page, static text. It refers to the allowed-mods and blocked-items pages by their
    /// Korean headings, and those pages refer back here by name. These cross-references are plain
    /// strings and will not follow a renamed heading.
    /// </summary>
    static string Fairness() =>
        "리더보드의 가치는 사람들이 그것을 얼마나 믿느냐에 달려 있어요. 그래서 랭크 런 동안 모드가 무엇을 하는지, 그리고 무엇을 하지 않는지 쉬운 말로 설명할게요.\n\n" +
        $"{HelpText.Head("기록하는 것")}\n" +
        "랭크 런 동안 모드는 산을 오르는 경로를 1초에 두 번, 들고 있던 아이템, 스태미나와 상태 바의 변화를 기록해요. " +
        "고스트를 만드는 것과 같은 녹화예요. 그와 함께 공정성 검사를 위해 게임 상태 신호도 기록해요. " +
        "게임 스스로는 만들 수 없는 방식으로 값이 바뀌었는지를 보는 거예요.\n\n" +
        $"{HelpText.Head("기록하지 않는 것")}\n" +
        "•  게임 프로세스 밖의 것은 아무것도 기록하지 않아요. 파일, 스크린샷, 설치된 프로그램 목록, 키 입력 모두 해당 없어요.\n" +
        "•  바닐라 런에서는 아무것도 기록하지 않아요. 왼쪽 표지판으로 시작하면 모드는 시간만 재요.\n\n" +
        $"{HelpText.Head("실행할 수 있는 모드")}\n" +
        $"점수가 매겨지는 런, 즉 {HelpText.Head("오른쪽")} 표지판에서 시작한 모든 런에서는 허용 목록에 있는 모드만 켜져 있어요. " +
        "다른 모드는 런이 진행되는 동안 꺼졌다가, 메인 메뉴로 돌아오는 순간 다시 켜져요. 그래서 리더보드의 모든 사람이 같은 조건에서 올랐고, 누구도 나중에 자기 모드가 무해했다고 증명할 필요가 없어요. " +
        $"지금 목록에 무엇이 있는지는 {HelpText.Head("허용된 모드")} 장에서 볼 수 있어요.\n\n" +
        "점수가 매겨지지 않는 런에서는 아무것도 건드리지 않아요. 왼쪽 표지판으로 시작하면 설치한 그대로의 환경으로 플레이해요.\n\n" +
        $"{HelpText.Head("등장할 수 있는 아이템")}\n" +
        "몇몇 아이템은 구간을 오르는 대신 건너뛰게 해 줘요. 이런 아이템은 오른쪽 표지판에서 시작한 모든 런에서 전리품 목록에서 빠져요. 게임에서 지워지는 게 아니라 뽑히지 않을 뿐이에요. " +
        $"어떤 아이템이 왜 빠지는지는 {HelpText.Head("차단된 아이템")} 장에 있어요. 목록은 서버에서 받아오기 때문에 모드 새 버전 없이도 바뀔 수 있어요.\n\n" +
        $"{HelpText.Head("내 모드가 목록에 없나요?")} 알려 주세요. 목록은 직접 관리하고 있고, 외형 모드와 편의성 모드는 목록에 들어갈 수 있어요.\n" +
        $"{HelpText.Muted("1. Discord 참여:  discord.gg/exampleinvite")}\n" +
        $"{HelpText.Muted("2. PEAK RANKED 스레드에 글 남기기 (서버에 들어온 뒤에만 열려요):")}\n" +
        $"{HelpText.Muted("   discord.com/channels/000000000000000000/000000000000000000")}\n\n" +
        $"{HelpText.Head("수상한 런은 어떻게 되나요")}\n" +
        "절대 바로 거부되지 않아요. 따로 보류되고 사람이 직접 확인해요. 정직한 런이 잘못 거부되는 것이 치터가 검토 한 번 늦게 잡히는 것보다 더 나쁘니까요. " +
        $"기준값이 절대값이 아니라 보정된 값인 경우, 결과 카드에 {HelpText.Muted("검토 중")}이라고 표시돼요. 런이 사라진 게 아니라 확인 중이라는 뜻이에요.";

    /// <summary>
    /// Allowed-mods page. Its body depends on the list string from HelpText.AllowedModsList, which
    /// is read each time the page is built.
    /// </summary>
    static string AllowedMods()
    {
        // The list is read once into a local so that the emptiness test and the inserted text come
        // from the same value.
        string list = HelpText.AllowedModsList();

        // When the list is null or empty, a muted notice says it could not be loaded and that only
        // PEAK RANKED passes without a connection. Otherwise the list is inserted as returned,
        // between the intro and the closing legend. The parentheses around the conditional are
        // needed because + binds tighter than ?:. Without them, the joined prefix string would
        // become the condition and the expression would not compile.
        return
            "점수가 매겨지는 런, 즉 " + HelpText.Head("오른쪽") + " 표지판에서 시작한 모든 런에서는 이 목록에 있는 모드만 켜져 있어요. 나머지는 메인 메뉴로 돌아올 때까지 꺼져 있어요. 이유는 " + HelpText.Head("페어플레이") + " 장에 있어요.\n\n" +
            $"{HelpText.Head("현재 목록")}\n" +
            "목록은 서버에서 직접 관리하며, 메인 메뉴에 있는 동안 최대 30분마다 새로 고쳐져요.\n\n" +
            (string.IsNullOrEmpty(list)
                ? HelpText.Muted("목록을 불러오지 못했어요. 연결이 없으면 격리 기능이 PEAK RANKED 외에는 아무것도 통과시키지 않아요. 다른 모드가 필요하면 왼쪽 표지판으로 시작하세요.")
                : list) +
            "\n\n" +
            HelpText.Muted("앞에 이름이 있으면 그 모드가 설치되어 있다는 뜻이고, 회색 글자는 식별자예요. 일부 항목은 Harmony ID라서 어떤 플러그인 이름과도 맞지 않아요. 빠진 모드가 있나요? 추가를 요청하는 방법은 페어플레이 장에 있어요.");
    }

    /// <summary>
    /// Blocked-items page, following the same pattern as AllowedMods. Here, however, an empty list
    /// reads as "nothing is blocked" rather than a load failure, so the two fallbacks mean
    /// different things.
    /// </summary>
    static string BlockedItems()
    {
        // Read once so that the check and the inserted text agree on the same value.
        string list = HelpText.BlockedItemsList();

        // The right-sign/left-sign paragraph continues with a leading + on the next line, and the
        // concatenation order still follows reading order. An empty or null list produces a muted
        // notice that every item spawns normally and that the last received list stays in force
        // while the server is unreachable. The contact lines at the end are muted literals.
        return
            "몇몇 아이템은 산을 오르게 하는 게 아니라 산을 망가뜨려요. 경로상 직접 올라야 하는 구간을 그냥 넘어가게 해 주거든요. 이런 아이템은 PEAK RANKED로 시작한 런의 전리품에서 빠져요. 빠른 기록이 여행 가방에 우연히 무엇이 들어 있었는지가 아니라 등반 실력을 말해 주도록요.\n\n" +
            $"{HelpText.Head("적용되는 곳")}\n" +
            HelpText.Head("오른쪽") + " 표지판에서 시작한 모든 런이에요. DAILY CUP, GHOST DUEL, SPEEDRUN, LIVE RACE 모두 해당돼요. "
            + HelpText.Head("왼쪽") + " 표지판으로 시작하면 아무것도 건드리지 않아요. 게임은 원래대로 아이템을 생성해요.\n\n" +
            $"{HelpText.Head("작동 방식")}\n" +
            "차단된 아이템은 산이 채워지기 전에 전리품 테이블에서 빠져요. 나중에 지워지는 게 아니라서 런 도중에 손에서 사라지는 일은 없어요. 그 자리에 다른 아이템이 놓일 뿐이에요. 전리품 테이블에서 뽑히지 않고 레벨의 정해진 자리에 놓이는 아이템은 영향을 받지 않아요.\n\n" +
            $"{HelpText.Head("현재 차단 목록")}\n" +
            "목록은 서버에 있고, 메인 메뉴에 있는 동안 최대 30분마다 새로 고쳐져요. 그래서 아무것도 설치하지 않아도 아이템이 차단되거나 다시 풀릴 수 있어요.\n\n" +
            (string.IsNullOrEmpty(list)
                ? HelpText.Muted("지금은 차단된 아이템이 없어요. 모든 아이템이 평소처럼 나와요. 서버에 연결할 수 없으면 마지막으로 받은 목록이 계속 적용돼요. 런은 그대로 인정되고, 어떤 목록으로 진행했는지도 함께 기록돼요.")
                : list) +
            "\n\n" +
            HelpText.Muted("회색 글자는 아이템의 내부 이름이에요. 차단은 이 이름을 기준으로 해요. 항목에 대해 이야기하고 싶다면 이 이름을 알려 주세요.") +
            "\n\n" +
            $"{HelpText.Head("잘못 차단된 아이템이 있나요?")} 알려 주세요. 목록은 직접 관리하고 있고, 짧게 유지하는 게 목표예요.\n" +
            $"{HelpText.Muted("1. Discord 참여:  discord.gg/exampleinvite")}\n" +
            $"{HelpText.Muted("2. PEAK RANKED 스레드에 글 남기기 (서버에 들어온 뒤에만 열려요):")}\n" +
            $"{HelpText.Muted("   discord.com/channels/000000000000000000/000000000000000000")}";
    }

    /// <summary>
    /// Page describing how the mod's code was produced and where its rules came from. It contains
    /// only static text.
    /// </summary>
    static string BuiltWithAi() =>
        "충분히 물어볼 만한 질문이고, 숨기는 것이 전혀 없기 때문에 솔직하게 말씀드려요.\n\n" +
        $"{HelpText.Head("코드는 누가 썼나요")}\n" +
        "이 모드의 코드는 AI가 작성했어요. 모든 변경 사항은 사람이 읽고, 게임에서 테스트하고, 남길지 버릴지 결정했어요. 하지만 타이핑은 AI가 했어요.\n\n" +
        $"{HelpText.Head("모드의 아이디어는 어디서 왔나요")}\n" +
        "모드, 규칙, 수정 사항, 카테고리는 AI의 아이디어가 아니에요. 개발자와 커뮤니티에서 나왔어요. Discord에서 사람들이 요청한 것, 제보한 버그, 사람들이 토론하는 루트와 리더보드 구분 같은 것들이요. AI는 그것을 동작하는 코드로 바꿀 뿐, 모드가 어떤 모습이어야 할지는 정하지 않아요.\n\n" +
        HelpText.Muted("이게 마음에 걸린다면: 여기에 숨긴 건 없고, 모드 설치를 강요한 사람도 없어요.");

    /// <summary>
    /// Troubleshooting page. It is also what Section returns for any index it does not map. Only
    /// OverlayToggleKey is read live here; the settings-page names it mentions are literal text.
    /// </summary>
    static string Troubleshooting() =>
        $"{HelpText.Head("내 기록이 리더보드에 없어요")}\n" +
        "서버에 연결할 수 없으면 런은 임시로 저장됐다가 나중에 제출돼요. 설정 - 진단에서 아직 대기 중인 런이 몇 개인지 볼 수 있고, 거기서 직접 전송할 수도 있어요.\n\n" +
        $"{HelpText.Head("고스트가 없어요")}\n" +
        "같은 맵, 같은 모드에서 직접 완주한 런이 있어야 해요. 죽거나 중단하면 기록할 것이 없어요.\n\n" +
        $"{HelpText.Head("다른 플레이어가 다른 아이템을 찾아요")}\n" +
        "게임 버전이 서로 다르거나, 둘 중 한 명이 왼쪽 표지판으로 시작했을 거예요. 그쪽에서는 모드가 아이템 배치를 건드리지 않아요.\n\n" +
        $"{HelpText.Head("화면 표시가 사라졌어요")}\n" +
        $"메인 메뉴와 공항에서는 타이머가 꺼져 있고, 런이 시작되면 나타나요. 그 밖의 경우에는 {HelpText.Key(Plugin.OverlayToggleKey.Value)} 키를 눌러 다시 켜세요. 화면 밖으로 밀려났다면 설정 - 타이머 & HUD의 왼쪽 위 모서리를 사용하세요.\n\n" +
        $"{HelpText.Head("뭔가 정말 고장 났어요")}\n" +
        $"설정 - 진단에서 버전, 서버, 맵 세트를 한눈에 볼 수 있고, 옆에 있는 버튼을 누르면 로그가 있는 폴더가 열려요.";
}
