/*
 * Holds the fixed interface text as token-to-text pairs and turns tokens, party error codes and
 * matcher request failures into display strings. T looks a token up and passes the stored text
 * through L.T. F runs that lookup and then fills the {pN} placeholders. The Party methods map
 * server codes onto TEXT_MATCH_ERROR_ keys before resolving them through T or L.T. An unknown
 * token comes back unchanged, so a missing entry shows its key instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelreRa {
  /// <summary>
  /// All members are static, and the table is the only state; nothing here writes to it after
  /// initialization.
  /// </summary>
  public static class FixedLobbyCopy {
    /// <summary>
    /// Filled once by the type initializer. A duplicate key makes the collection initializer's Add
    /// throw, and the whole class then fails to initialize. Keys match case-sensitively under the
    /// default comparer. Texts holding {p0}, {p1} or {p2} expect F with that many values; T alone
    /// leaves the braces in the text.
    /// </summary>
    private static readonly Dictionary<string,string> Copy = new Dictionary<string,string> {
      { "TEXT_MATCH_CONNECTION_REQUIRED", "请先在大厅点击「测试连接」，通过测试后即可进入。" },
      { "TEXT_MATCH_CONNECTION_ROOMS", "系统检测到您有 {p0} 次未连入比赛，已暂时限制进入房间和匹配。" },
      { "TEXT_MATCH_CONNECTION_QUEUE", "系统检测到您有 {p0} 次未连入比赛，已暂时限制自动匹配。" },
      { "TEXT_MATCH_CONNECTION_WARN", "系统检测到您有 {p0} 次未连入比赛。" },
      { "TEXT_MATCH_CONNECTION_HELP", "请点击「测试连接」。进入准备界面后即可退出，连接成功后系统会自动清除记录并解除限制。" },
      { "TEXT_MATCH_CONNECTION_TESTING", "正在连接单人测试服。连接成功后，系统会自动结束测试。" },
      { "TEXT_MATCH_CONNECTION_RETRY", "上次测试未能连入服务器，请再次点击「测试连接」。" },
      { "TEXT_MATCH_CONNECTION_TEST", "测试连接" },
      { "TEXT_MATCH_CONNECTION_PREPARING", "正在准备单人测试服，请稍候…" },
      { "TEXT_LOBBY_READY_SELF", "你" },
      { "TEXT_LOBBY_READY_ACCEPTED", "已接受" },
      { "TEXT_LOBBY_READY_WAITING", "等待中" },
      { "TEXT_LOBBY_READY_UNAVAILABLE", "状态待同步" },
      { "TEXT_LOBBY_FRIEND_ID", "好友 ID：{p0}" },
      { "TEXT_LOBBY_REMOVE_PLAYER", "移出玩家" },
      { "TEXT_MATCH_WAIT_RESTART", "连接仍未完成？可重新加载大厅后重试。" },
      { "TEXT_LOBBY_RELOAD", "重新加载大厅" },
      { "TEXT_LOBBY_ROOM_JOIN_CLOSED", "该房间已停止接收玩家，暂时无法加入。" },
      { "TEXT_LOBBY_CLOSE_PENDING_HINT", "关闭窗口不会取消已发出的请求。" },
      { "TEXT_LOBBY_CLOSE", "关闭" },
      { "TEXT_UI_CommercialProcessing", "处理中" },
      { "TEXT_LOBBY_ABANDON_RETURN", "放弃返回" },
      { "TEXT_HTTP_SERVER_AUTO", "自动" },
      { "TEXT_HTTP_MATCH_123", "对局名单缺失或无效，请刷新后再连接。" },
      { "TEXT_HTTP_MATCH_001", "未知连接策略，请更新地图。" },
      { "TEXT_HTTP_MATCH_002", "比赛服密码格式无效。" },
      { "TEXT_HTTP_MATCH_003", "比赛服地址无效，请联系服务管理员。" },
      { "TEXT_HTTP_MATCH_004", "账号已被封禁。" },
      { "TEXT_HTTP_MATCH_005", "会话创建失败，请稍后刷新重试。" },
      { "TEXT_HTTP_MATCH_006", "请在 matcher_config.txt 配置本项目的工坊 ID 后重开大厅。" },
      { "TEXT_HTTP_MATCH_007", "比赛创建失败，请重新尝试。" },
      { "TEXT_HTTP_MATCH_008", "你已离开房间。" },
      { "TEXT_HTTP_MATCH_009", "你已成为房主，可以设置区域、密码并开始游戏。" },
      { "TEXT_HTTP_MATCH_010", "准备确认已取消，请等待重新开始。" },
      { "TEXT_HTTP_MATCH_011", "所有玩家已确认，正在创建比赛服。" },
      { "TEXT_HTTP_MATCH_012", "比赛服已就绪。" },
      { "TEXT_HTTP_MATCH_013", "网络请求暂时超时，正在自动重试…" },
      { "TEXT_HTTP_MATCH_014", "请求参数无效，请更新地图后重试。" },
      { "TEXT_HTTP_MATCH_015", "玩家身份无效，请重新登录 Steam。" },
      { "TEXT_HTTP_MATCH_016", "无权访问这场比赛，请刷新大厅。" },
      { "TEXT_HTTP_MATCH_017", "区域、房间或比赛已失效，正在刷新。" },
      { "TEXT_HTTP_MATCH_018", "房间状态已变化，正在重新同步。" },
      { "TEXT_HTTP_MATCH_019", "区域或比赛服容量暂不可用，请稍后重试。" },
      { "TEXT_HTTP_MATCH_020", "匹配服务异常，正在退避重试。" },
      { "TEXT_HTTP_MATCH_021", "该队伍已满" },
      { "TEXT_HTTP_MATCH_022", "所在房间已变化，正在同步。" },
      { "TEXT_HTTP_MATCH_023", "操作太频繁，请稍后再试。" },
      { "TEXT_HTTP_MATCH_024", "请输入房间密码。" },
      { "TEXT_HTTP_MATCH_025", "房间密码错误。" },
      { "TEXT_HTTP_MATCH_026", "你已不是房主，正在同步。" },
      { "TEXT_HTTP_MATCH_027", "房间设置已变化，请确认最新设置后重试。" },
      { "TEXT_HTTP_MATCH_028", "刚刚拒绝了该房间，请等待冷却结束。" },
      { "TEXT_HTTP_MATCH_029", "该区域暂不可用，请更换区域或稍后重试。" },
      { "TEXT_HTTP_MATCH_030", "房间已满。" },
      { "TEXT_HTTP_MATCH_031", "请先返回或放弃当前对局。" },
      { "TEXT_HTTP_MATCH_032", "对局状态已变化，正在同步。" },
      { "TEXT_HTTP_MATCH_033", "已放弃返回该对局。" },
      { "TEXT_HTTP_MATCH_034", "密码须为 1–16 位字母、数字、下划线或短横线。" },
      { "TEXT_HTTP_MATCH_035", "已离开原房间，正在加入目标房间。" },
      { "TEXT_HTTP_MATCH_036", "房间设置已变化，请重试。" },
      { "TEXT_HTTP_MATCH_037", "等待玩家" },
      { "TEXT_HTTP_MATCH_038", "确认比赛" },
      { "TEXT_HTTP_MATCH_039", "正在开服" },
      { "TEXT_HTTP_MATCH_040", "比赛已创建" },
      { "TEXT_HTTP_MATCH_041", "分配服务器" },
      { "TEXT_HTTP_MATCH_042", "启动服务器" },
      { "TEXT_HTTP_MATCH_043", "服务器就绪" },
      { "TEXT_HTTP_MATCH_044", "等待连接" },
      { "TEXT_HTTP_MATCH_045", "比赛进行中" },
      { "TEXT_HTTP_MATCH_046", "比赛失败" },
      { "TEXT_HTTP_MATCH_047", "比赛结束" },
      { "TEXT_HTTP_MATCH_048", "空位" },
      { "TEXT_HTTP_MATCH_049", "天辉" },
      { "TEXT_HTTP_MATCH_050", "夜魇" },
      { "TEXT_HTTP_MATCH_051", "离开房间" },
      { "TEXT_HTTP_MATCH_052", "密码房间" },
      { "TEXT_HTTP_MATCH_053", "房间 {p0}  {p1}/{p2}" },
      { "TEXT_HTTP_MATCH_054", "已接受 {p0} / {p1}" },
      { "TEXT_HTTP_MATCH_055", "正在创建比赛，请保持在线" },
      { "TEXT_HTTP_MATCH_056", "公开房间" },
      { "TEXT_HTTP_MATCH_057", "已接受，等待其他玩家…" },
      { "TEXT_HTTP_MATCH_058", "接受比赛" },
      { "TEXT_HTTP_MATCH_059", "拒绝" },
      { "TEXT_HTTP_MATCH_060", "比赛已找到" },
      { "TEXT_HTTP_MATCH_061", "接受新比赛将放弃上一局的重连资格。" },
      { "TEXT_HTTP_MATCH_062", "请确认准备" },
      { "TEXT_HTTP_MATCH_063", "秒" },
      { "TEXT_HTTP_MATCH_064", "正在连接服务器...({p0})" },
      { "TEXT_HTTP_MATCH_065", "请保持在线，服务器就绪后将自动进入比赛" },
      { "TEXT_HTTP_MATCH_066", "大厅连接失败" },
      { "TEXT_HTTP_MATCH_067", "正在同步大厅状态…" },
      { "TEXT_HTTP_MATCH_068", "身份验证失败，请刷新重试。" },
      { "TEXT_HTTP_MATCH_069", "网络异常会自动重试，请稍候。" },
      { "TEXT_HTTP_MATCH_070", "刷新 / 恢复" },
      { "TEXT_HTTP_MATCH_074", "大厅连接耗时较长，请点击「刷新 / 恢复」重试。" },
      { "TEXT_HTTP_MATCH_075", "加入房间" },
      { "TEXT_HTTP_MATCH_076", "输入房间号" },
      { "TEXT_HTTP_MATCH_077", "正在获取房间列表…" },
      { "TEXT_HTTP_MATCH_079", "操作冷却：{p0} 秒" },
      { "TEXT_HTTP_MATCH_080", "拒绝入房冷却：{p0} 秒" },
      { "TEXT_HTTP_MATCH_082", "未设置" },
      { "TEXT_HTTP_MATCH_TARGET_AUTO", "自动：{p0}" },
      { "TEXT_HTTP_PING_FAILED", "无法连接" },
      { "TEXT_HTTP_START_CONNECTED", "连上即开" },
      { "TEXT_HTTP_START_FULL", "人满才开" },
      { "TEXT_HTTP_START_CONNECTED_TIP", "玩家会陆续连入服务器，服务器不再等待连不上的玩家，适合想快速开一把的玩家。" },
      { "TEXT_HTTP_START_FULL_TIP", "游戏会停留在队伍分配阶段，等到满十人统一进入游戏，适合对游戏质量有要求，必须满十人局的玩家。" },
      { "TEXT_HTTP_LOADING_FULL_COUNTDOWN", "等待玩家到齐：剩余{p0}秒" },
      { "TEXT_HTTP_QUEUE_STATUS", "满服排队 · 前方 {p0} 间" },
      { "TEXT_HTTP_QUEUE_WAIT", "已等待：{p0} 秒" },
      { "TEXT_HTTP_ROOM_MODE_FUN", "娱乐" },
      { "TEXT_HTTP_ROOM_MODE_RANK", "积分" },
      { "TEXT_HTTP_SHUFFLE_NONE", "不洗牌" },
      { "TEXT_HTTP_SHUFFLE_FORCE", "强制洗牌" },
      { "TEXT_HTTP_SHUFFLE_NONE_TIP", "按房内队伍开局，玩家可自行换队" },
      { "TEXT_HTTP_SHUFFLE_FORCE_TIP", "已开启强制洗牌，开局时按积分重新分队" },
      { "TEXT_HTTP_SHUFFLE_PARTY_TIP", "随机洗牌房由服务器分配阵营，同一队伍的成员会分在同一边。" },
      { "TEXT_HTTP_ROOM_MODE_FUN_TIP_1", "积分≤3500：胜利+10分，失败-5分；超过3500：胜负均不加减分" },
      { "TEXT_HTTP_ROOM_MODE_FUN_TIP_3", "开局不洗牌" },
      { "TEXT_HTTP_ROOM_MODE_RANK_TIP_1", "胜负会加减ELO积分" },
      { "TEXT_HTTP_ROOM_MODE_RANK_TIP_2", "早退惩罚更严格" },
      { "TEXT_HTTP_ROOM_MODE_RANK_TIP_3", "开局强制洗牌，保证双方实力相近" },
      { "TEXT_HTTP_ROOM_MODE_RANK_TIP_4", "抽奖背包取出的物品全价出售" },
      { "TEXT_HTTP_ROOM_MODE_RANK_TIP_5", "强制10人才能开局" },
      { "TEXT_HTTP_RANK_PLAYERS", "玩家（开局按积分自动分队）" },
      { "TEXT_HTTP_RATING", "积分 {p0}" },
      { "TEXT_HTTP_RATING_RANGE", "积分 {p0}–{p1}" },
      { "TEXT_HTTP_RATING_ANY", "不限" },
      { "TEXT_HTTP_RATING_MIN", "最低积分" },
      { "TEXT_HTTP_RATING_MAX", "最高积分" },
      { "TEXT_HTTP_LEAVE_COOLDOWN", "早退处罚：{p0} 分钟后可以进入房间" },
      { "TEXT_HTTP_QUEUE_CANCEL", "取消排队" },
      { "TEXT_HTTP_KICK_CONFIRM", "是否移除该玩家？" },
      { "TEXT_HTTP_KICK_RECEIVED", "您已被房主移出房间。" },
      { "TEXT_HTTP_QUEUE_CANCELLED", "房主已取消排队。" },
      { "TEXT_HTTP_QUEUE_LEFT", "有玩家离开房间，排队已取消。" },
      { "TEXT_HTTP_QUEUE_OFFLINE", "有玩家掉线超时，排队已取消。" },
      { "TEXT_HTTP_QUEUE_UPDATE", "地图已更新，排队已取消，请更新地图。" },
      { "TEXT_HTTP_MATCH_TARGET_EXPECTED", "{p0}" },
      { "TEXT_HTTP_MATCH_083", "区域：{p0}" },
      { "TEXT_HTTP_MATCH_084", "（不可用）" },
      { "TEXT_HTTP_MATCH_085", "1–16 位密码" },
      { "TEXT_HTTP_MATCH_086", "保存" },
      { "TEXT_HTTP_MATCH_087", "开始游戏" },
      { "TEXT_HTTP_MATCH_088", "加入房间 {p0}" },
      { "TEXT_HTTP_MATCH_089", "请输入四位数字房间密码。" },
      { "TEXT_HTTP_MATCH_090", "房间密码" },
      { "TEXT_HTTP_MATCH_091", "请等待 {p0} 秒后重试" },
      { "TEXT_HTTP_MATCH_092", "确认加入" },
      { "TEXT_HTTP_MATCH_093", "取消" },
      { "TEXT_HTTP_MATCH_094", "玩家" },
      { "TEXT_HTTP_MATCH_095", "大厅聊天" },
      { "TEXT_HTTP_MATCH_096", "输入聊天内容（最多 100 字）" },
      { "TEXT_HTTP_MATCH_097", "{p0} 秒" },
      { "TEXT_HTTP_MATCH_098", "发送" },
      { "TEXT_HTTP_MATCH_099", "每秒 1 条，每 10 秒最多 5 条" },
      { "TEXT_HTTP_MATCH_100", "正在进入比赛" },
      { "TEXT_HTTP_MATCH_101", "检测到您上局游戏未结束" },
      { "TEXT_HTTP_MATCH_102", "可返回上一局继续比赛，也可以放弃后加入其他房间" },
      { "TEXT_HTTP_MATCH_103", "返回对局" },
      { "TEXT_HTTP_MATCH_104", "正在加载匹配大厅…（{p0}秒）" },
      { "TEXT_HTTP_MATCH_105", "重新连接" },
      { "TEXT_HTTP_MATCH_106", "正在连接" },
      { "TEXT_HTTP_MATCH_107", "已连接" },
      { "TEXT_HTTP_MATCH_108", "已离开" },
      { "TEXT_HTTP_MATCH_109", "检测到玩家离开，正在返回匹配大厅" },
      { "TEXT_HTTP_MATCH_110", "等待玩家连接超时，正在返回匹配大厅" },
      { "TEXT_HTTP_MATCH_111", "名单内玩家已连接，即将进入英雄选择" },
      { "TEXT_HTTP_MATCH_112", "正在等待其他玩家连接" },
      { "TEXT_HTTP_MATCH_113", "准备就绪" },
      { "TEXT_HTTP_MATCH_114", "等待名单内玩家全部连接；超时或有人连入后离开，将返回匹配大厅" },
      { "TEXT_HTTP_MATCH_115", "玩家连接状态" },
      { "TEXT_HTTP_LOADING_BATCH_NOTICE", "玩家将分批进入游戏，不在该阶段等待玩家到齐。" },
      { "TEXT_HTTP_MATCH_116", "已连接 " },
      { "TEXT_HTTP_MATCH_117", "正在同步本局玩家名单" },
      { "TEXT_HTTP_MATCH_118", "玩家 " },
      { "TEXT_HTTP_MATCH_119", "天辉 · " },
      { "TEXT_HTTP_MATCH_120", "夜魇 · " },
      { "TEXT_HTTP_MATCH_121", "等待服务器名单" },
      { "TEXT_HTTP_MATCH_122", "快速匹配" },
      { "TEXT_HTTP_VERSION_NEW", "SelreRa 发现新版本" },
      { "TEXT_HTTP_VERSION_EXIT", "点击确认返回游廊大厅，等待地图更新完成后重新进入。" },
      { "TEXT_HTTP_VERSION_UPDATING", "服务器正在更新" },
      { "TEXT_HTTP_VERSION_WAIT", "请稍候，服务器版本一致后提示会自动关闭。" },
      { "TEXT_HTTP_VERSION_ROOM", "该房间与你的地图版本不同" },
      { "TEXT_HTTP_ZONE_BRAND", "LoD" },
      { "TEXT_HTTP_ACTIVE_TITLE", "活跃列表" },
      { "TEXT_HTTP_ACTIVE_FRIENDS", "好友" },
      { "TEXT_HTTP_ACTIVE_FRIENDS_NONE", "暂无好友在线" },
      { "TEXT_HTTP_ANNOUNCEMENT_TITLE", "大厅公告" },
      { "TEXT_HTTP_ANNOUNCEMENT_EMPTY", "暂无公告" },
      { "TEXT_HTTP_ACTIVE_WAITING", "等待中" },
      { "TEXT_HTTP_ACTIVE_PLAYING", "对局中" },
      { "TEXT_HTTP_ACTIVE_LOBBY", "大厅中" },
      { "TEXT_HTTP_ACTIVE_ROOM", "房间 {p0}" },
      { "TEXT_HTTP_ACTIVE_IN_ROOM", "房间中" },
      { "TEXT_HTTP_ACTIVE_READY", "确认中" },
      { "TEXT_HTTP_ACTIVE_STARTING", "开局中" },
      { "TEXT_HTTP_ACTIVE_IN_GAME", "游戏中" },
      { "TEXT_HTTP_ACTIVE_PREPARING", "准备对局" },
      { "TEXT_HTTP_SITE_NOTICE", "查看最新更新日志、下载新版启动器、查看战绩" },
      { "TEXT_HTTP_ABANDON", "放弃对局" },
      { "TEXT_HTTP_ABANDON_CONFIRM", "确定放弃上一局比赛？" },
      { "TEXT_HTTP_ABANDON_HINT", "放弃后将无法再返回这局比赛，之后可以加入其他房间。" },
      { "TEXT_HTTP_SEAT_SWAP", "换到此位" },
      { "TEXT_HTTP_JOIN_CLICK", "点击加入房间" },
      { "TEXT_HTTP_JOIN_SWITCH", "点击换到这个房间" },
      { "TEXT_HTTP_JOIN_PASSWORD", "点击输入密码加入" },
      { "TEXT_HTTP_JOIN_PARTY_CLICK", "点击带队入房" },
      { "TEXT_HTTP_JOIN_PARTY_PASSWORD", "输入密码带队入房" },
      { "TEXT_HTTP_JOIN_PARTY_SEATS", "队伍需要 {p0} 个席位，房间剩余 {p1} 个席位。" },
      { "TEXT_HTTP_JOIN_FULL", "房间已满" },
      { "TEXT_HTTP_JOIN_STARTING", "正在开始比赛，无法加入" },
      { "TEXT_HTTP_JOIN_IN_GAME", "对局进行中，无法加入" },
      { "TEXT_HTTP_JOIN_OWN_STARTING", "你的房间正在开始，暂时不能换房" },
      { "TEXT_HTTP_JOIN_WAIT", "请 {p0} 秒后再试" },
      { "TEXT_HTTP_ROOMS_EMPTY", "当前没有房间，可以点击右上角「快速匹配」" },
      { "TEXT_HTTP_CHAT_NEW", "有新消息" },
      { "TEXT_HTTP_REGION_TIP", "比赛预计使用的服务器（自动选择或由房主指定），后面的数字是你到该服务器的延迟" },
      { "TEXT_HTTP_REGION_TIP_LEGACY", "房间所在区域，由房主设置" },
      { "TEXT_HTTP_ROOM_NUMBER", "房间 {p0}" },
      { "TEXT_HTTP_RATING_LIMITS", "积分范围" },
      { "TEXT_LOBBY_SWITCH", "切换" },
      { "TEXT_LOBBY_CURRENT_ROOM", "当前房间" },
      { "TEXT_LOBBY_NO_PASSWORD", "无需密码" },
      { "TEXT_LOBBY_ROOM_FULL", "已满员" },
      { "TEXT_LOBBY_GUIDE", "公告区 · 大厅指南" },
      { "TEXT_LOBBY_GUIDE_BADGE_JOIN", "入房" },
      { "TEXT_LOBBY_GUIDE_BADGE_OWNER", "房主" },
      { "TEXT_LOBBY_GUIDE_BADGE_TEAM", "阵营" },
      { "TEXT_LOBBY_GUIDE_BADGE_READY", "准备" },
      { "TEXT_LOBBY_GUIDE_BADGE_CHAT", "聊天" },
      { "TEXT_LOBBY_GUIDE_JOIN", "点击房间卡片加入房间" },
      { "TEXT_LOBBY_GUIDE_OWNER", "点击房卡内选项设置服务器、开局方式和密码" },
      { "TEXT_LOBBY_GUIDE_TEAM", "点击另一阵营空位即可切换阵营" },
      { "TEXT_LOBBY_GUIDE_READY", "比赛已找到时，请及时接受准备确认" },
      { "TEXT_LOBBY_GUIDE_CHAT", "公共聊天每条最多支持 100 个字符" },
      { "TEXT_LOBBY_ANNOUNCEMENTS", "公告" },
      { "TEXT_LOBBY_GUIDE_ONLY", "大厅指南" },
      { "TEXT_LOBBY_ACTIVITY", "近期活跃玩家" },
      { "TEXT_LOBBY_COMMUNITY_TITLE", "SelreRa 玩家交流" },
      { "TEXT_LOBBY_COMMUNITY_BODY", "一起交流阵容搭配、组队开黑，获取版本动态与水友赛消息。群内不定期发放福利，欢迎加入！" },
      { "TEXT_LOBBY_COMMUNITY_JOIN", "加入 QQ 群" },
      { "TEXT_MATCH_PARTY_TITLE", "队伍" },
      { "TEXT_MATCH_PARTY_EMPTY", "空位" },
      { "TEXT_MATCH_PARTY_LEADER", "队长" },
      { "TEXT_MATCH_PARTY_OFFLINE", "离线" },
      { "TEXT_MATCH_PARTY_INVITE", "组队" },
      { "TEXT_MATCH_PARTY_INVITE_SEND", "邀请" },
      { "TEXT_MATCH_PARTY_INVITE_FRIENDS", "邀请 Steam 好友" },
      { "TEXT_MATCH_PARTY_INVITE_LOADING", "正在读取 Steam 好友…" },
      { "TEXT_MATCH_PARTY_INVITE_NO_FRIENDS", "当前大厅没有可邀请的好友" },
      { "TEXT_MATCH_PARTY_INVITE_WAIT", "{p0} 秒" },
      { "TEXT_MATCH_PARTY_REQUEST", "申请入队" },
      { "TEXT_MATCH_PARTY_ACCEPT", "同意" },
      { "TEXT_MATCH_PARTY_BLOCK", "屏蔽邀请" },
      { "TEXT_MATCH_PARTY_BLOCKED", "已暂时屏蔽该玩家的组队邀请" },
      { "TEXT_MATCH_PARTY_APPLICATIONS", "入队申请" },
      { "TEXT_MATCH_PARTY_LEAVE", "退出队伍" },
      { "TEXT_MATCH_PARTY_DISBAND", "解散" },
      { "TEXT_MATCH_PARTY_KICK", "移出队伍" },
      { "TEXT_MATCH_PARTY_TRANSFER", "移交队长" },
      { "TEXT_MATCH_PARTY_INVITATION", "你收到了一条组队邀请" },
      { "TEXT_MATCH_PARTY_INVITATION_FROM", "{p0} 邀请你组队" },
      { "TEXT_MATCH_PARTY_INVITED", "组队邀请已发送" },
      { "TEXT_MATCH_PARTY_REQUESTED", "入队申请已发送" },
      { "TEXT_MATCH_PARTY_DONE", "组队操作成功" },
      { "TEXT_MATCH_PARTY_FAILED", "组队操作失败" },
      { "TEXT_MATCH_PARTY_ROOM", "随机洗牌" },
      { "TEXT_MATCH_PARTY_ROOM_MISSING", "还差 {p0} 人" },
      { "TEXT_MATCH_ERROR_PARTY_DISABLED", "当前大厅未开放组队" },
      { "TEXT_MATCH_ERROR_PARTY_UNAVAILABLE", "该玩家暂时无法组队" },
      { "TEXT_MATCH_ERROR_PARTY_NOT_LEADER", "只有队长可以执行此操作" },
      { "TEXT_MATCH_ERROR_PARTY_FULL", "队伍已满" },
      { "TEXT_MATCH_ERROR_PARTY_BUSY", "该玩家已经组队或正在处理邀请" },
      { "TEXT_MATCH_ERROR_PARTY_EXPIRED", "邀请或入队申请已失效" },
      { "TEXT_MATCH_ERROR_PARTY_INVITE_COOLDOWN", "请等待组队邀请冷却" },
      { "TEXT_MATCH_ERROR_PARTY_INVITE_BLOCK_DISABLED", "当前大厅未开放邀请屏蔽" },
      { "TEXT_MATCH_ERROR_PARTY_ROOM_FULL", "目标房间余位不足，队伍留在原处" },
      { "TEXT_MATCH_ERROR_PARTY_MEMBER_BUSY", "有队员暂时无法换房" },
      { "TEXT_MATCH_ERROR_PARTY_MEMBER_OFFLINE", "有队员离线，暂时无法整队进房" },
      { "TEXT_MATCH_ERROR_PARTY_SPLIT_IMPOSSIBLE", "当前组队组合无法分成两个五人阵营" },
      { "TEXT_MATCH_ERROR_PARTY_CHANGED", "队伍或房间成员已变化，请重试" },
      { "TEXT_MATCH_ERROR_PARTY_SHUFFLE", "洗牌房在开局时分边" },
      { "TEXT_MATCH_ERROR_PARTY_GATEWAY_REQUIRED", "请重新进入大厅后再整队进房" },
      { "TEXT_MATCH_ERROR_PARTY_VERSION_MISMATCH", "有队员的游戏版本不兼容" },
      { "TEXT_MATCH_ERROR_LOBBY_CHANGED", "大厅已切换，请等待同步后重试" }
    };
    /// <summary>
    /// A null token returns null, and an unknown one returns itself without passing through L.T;
    /// only texts found in the table go through L.T. For example, T("TEXT_LOBBY_CLOSE") gives L.T
    /// applied to the stored text, while T("NO_SUCH_KEY") gives "NO_SUCH_KEY".
    /// </summary>
    public static string T(string token) { string value; return token != null && Copy.TryGetValue(token, out value) ? L.T(value) : token; }
    /// <summary>
    /// Turns a server code into a table key by adding the TEXT_MATCH_ERROR_ prefix. It returns a
    /// key only when that entry exists and null otherwise, so callers never get a key that T would
    /// leave unresolved.
    /// </summary>
    internal static string PartyErrorKey(string code) {
      // Codes without their own text are folded into one that has it: PARTY_TARGET_SOLO becomes
      // PARTY_UNAVAILABLE, and PARTY_ZONE ends as TEXT_MATCH_ERROR_PARTY_CHANGED. Every other code
      // passes through as it is, so LOBBY_CHANGED resolves to TEXT_MATCH_ERROR_LOBBY_CHANGED.
      switch (code) {
        case "PARTY_TARGET_SOLO": code = "PARTY_UNAVAILABLE"; break;
        case "PARTY_INVITE_BLOCK_COOLDOWN": code = "PARTY_INVITE_COOLDOWN"; break;
        case "PARTY_ZONE": code = "PARTY_CHANGED"; break;
      }
      // A null code gives just the bare prefix, which is not in the table, so the result is null.
      string key = "TEXT_MATCH_ERROR_" + code;
      return Copy.ContainsKey(key) ? key : null;
    }
    /// <summary>
    /// Returns input for PartyFeedback rather than display text, and it never returns null. When
    /// the write outcome is unknown, it returns a literal sentence instead of a key, and
    /// PartyFeedback sends that straight to L.T because the table lacks it. Otherwise it returns
    /// the mapped key, or TEXT_MATCH_PARTY_FAILED when the code has no entry.
    /// </summary>
    internal static string PartyFailureKey(MatcherRequestException error) {
      return error.WriteOutcomeUnknown
        ? "请求结果尚未确认，请刷新大厅；不要重复提交。"
        : PartyErrorKey(error.Code) ?? "TEXT_MATCH_PARTY_FAILED";
    }
    /// <summary>
    /// Resolves a failure straight to display text. Unlike PartyFailureKey, it accepts a null error
    /// and can return null.
    /// </summary>
    internal static string PartyRequestError(MatcherRequestException error) {
      if (error == null) return null;
      // The same literal that PartyFailureKey returns, so both routes show the same text for an
      // unconfirmed write.
      if (error.WriteOutcomeUnknown) return L.T("请求结果尚未确认，请刷新大厅；不要重复提交。");
      string key = PartyErrorKey(error.Code);
      // A code with no entry gets the generic party failure text only when it starts with PARTY_.
      // An unlisted code such as PARTY_NEW gives the text of TEXT_MATCH_PARTY_FAILED, while a code
      // such as TIMEOUT gives null, so non-party errors get no party text from here.
      return key == null
        ? error.Code.StartsWith("PARTY_", StringComparison.Ordinal) ? T("TEXT_MATCH_PARTY_FAILED") : null
        : T(key);
    }
    /// <summary>
    /// Table keys go through T. Anything else, including the literal sentence from PartyFailureKey,
    /// is handed to L.T as given, and a null key skips the table check and also goes to L.T.
    /// </summary>
    internal static string PartyFeedback(string key) { return key != null && Copy.ContainsKey(key) ? T(key) : L.T(key); }
    /// <summary>
    /// Looks the token up with T first, then replaces {p0}, {p1} and so on in index order. Each
    /// value is rendered under the invariant culture, so numbers never take the user's locale
    /// separators. Example: F("TEXT_HTTP_MATCH_097", 30) turns "{p0} 秒" into "30 秒". Placeholders
    /// past the last value stay literal, extra values are ignored, and a null value becomes an
    /// empty string.
    /// </summary>
    public static string F(string token, params object[] values) {
      string text = T(token);
      // Each pass runs over the text already substituted, so a value that itself contains "{p1}"
      // is replaced again on the next pass.
      for (int i = 0; i < values.Length; i++) text = text.Replace("{p" + i + "}", Convert.ToString(values[i], CultureInfo.InvariantCulture));
      return text;
    }
  }
}
