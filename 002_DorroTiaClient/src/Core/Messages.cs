/*
 * Turns internal codes and session snapshots into user-facing text. The outputs are MessageText
 * values (tone, title, detail and a flag), three-part FaultBrief values, or plain strings. Session
 * and LocalStartFailure call each other: START_FAILED and BIND_FAILED try LocalStartFailure first,
 * and LocalStartFailure sends SERVICE_UNREACHABLE back to Session. Fallback arms add the stage and
 * code through Suffix, so an unmapped code still shows up in the text. The snapshot helpers
 * (Carried, ReturnObservation, Fault) check SessionSnapshot flags in a fixed priority. The class
 * holds no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

// 写给人看的文字只在这里出现。界面只读这里产出的文本，不在视图里分支、也不解析内部代号。
public static class Messages
{
    /// <summary>
    /// Fixed notice title, kept as a plain string constant rather than a MessageText.
    /// </summary>
    public const string AccessCompensation = "星渡智能丢包补偿已启用";

    /// <summary>
    /// Maps the reason a session ended to a notice. Only INSTANCE_CRASHED and ROUTE_UNAVAILABLE set
    /// the last flag to true. A null or unlisted reason matches no constant and gets the generic
    /// ended text.
    /// </summary>
    public static MessageText SessionEnded(string reason)
    {
        return reason switch
        {
            "USER_STOP" => new(NoticeTone.Info, "加速已停止", "游戏已回到普通网络。", false),
            "ADMIN_REVOKED" => new(NoticeTone.Info, "管理员已结束本次加速", "游戏已回到普通网络。", false),
            "ENTITLEMENT_EXHAUSTED" => new(NoticeTone.Attention, "账户权益已用尽", "请刷新账户查看。", false),
            "INSTANCE_ENDED" => new(NoticeTone.Info, "本次加速实例已结束", "游戏已回到普通网络。", false),
            "INSTANCE_CRASHED" => new(NoticeTone.Fault, "加速实例异常结束", "游戏已回到普通网络。", true),
            "ROUTE_UNAVAILABLE" => new(NoticeTone.Fault, "本次线路已不可用", "可以选择其他线路后再开始。", true),
            _ => new(NoticeTone.Info, "本次加速已结束", "服务未提供具体结束原因。", false)
        };
    }

    // 未知代码走回退，并在说明后附上阶段与代码。
    public static MessageText Session(string code, string stage = null, string detail = null)
    {
        // START_FAILED switches on detail, and its arm order matters. Explicit codes come first,
        // then line failures, then LocalStartFailure, then a generic text with a suffix. For
        // example, Session("START_FAILED", "LocalStart", "X") finds no explicit match for X.
        // LocalStartFailure then matches on the stage and returns the incomplete-start text ending
        // in "（LocalStart / X）". The final discard passes code, not detail, to Suffix:
        // Session("FOO", "S") gives "请稍后重试。（S / FOO）".
        return code switch
        {
            "OPERATION_UNAVAILABLE"
                => new(NoticeTone.Attention, "操作不可用", "", false),
            "START_FAILED" => detail switch
            {
                "SERVICE_STOPPING" => Messages.Session("SERVICE_STOPPING"),
                "OPERATION_UNAVAILABLE" => new(NoticeTone.Attention, "操作不可用", "", false),
                "MTU_ACCESS_UNSUPPORTED" => new(NoticeTone.Attention, "当前网络暂不支持加速", "请更换网络或线路；仍无法使用请联系售后办理退款。", true),
                "MTU_BACKBONE_UNSUPPORTED" => new(NoticeTone.Attention, "本线路暂不可用", "请更换线路；仍无法使用请联系售后。", true),
                "MTU_MEASUREMENT_INCOMPLETE" => new(NoticeTone.Attention, "网络检测没有完成", "请重试或更换线路。", true),
                _ when ManagedTunnelDisconnectReason.IsLineFailure(detail)
                    || detail is "ENTRY_CONNECTION_TIMEOUT" or "LINE_CONNECTION_LOST" or "ROUTE_UNAVAILABLE"
                    => new(NoticeTone.Fault, "线路异常", "请检查网络或更换线路后重试。", false),
                _ => Messages.LocalStartFailure(detail, stage)
                    ?? new(NoticeTone.Fault, "这次启动没有完成", "请查看错误详情后再开始。" + Messages.Suffix(stage, detail), false)
            },
            "ACTIVE" => new(NoticeTone.Info, "已开始加速", "启动游戏即可。", false),
            "RETURN_OBSERVED" => new(NoticeTone.Success, "已收到线路回应", "", false),
            "START_ACCEPTED" => new(NoticeTone.Info, "正在开始加速", "", false),
            "STOP_ACCEPTED" => new(NoticeTone.Info, "正在停止加速", "", false),
            "STOPPED" => new(NoticeTone.Info, "已停止加速", "", false),
            "START_CANCELLED" => new(NoticeTone.Info, "已取消", "", false),
            "AUTOMATIC_ROUTE_NO_CANDIDATE" => new(NoticeTone.Attention, "暂无可用线路", "当前游戏没有可用的加速线路。", true),
            "ROUTES_REFRESHED" => new(NoticeTone.Info, "线路已刷新", "", false),
            "ROUTES_READ_FAILED" => new(NoticeTone.Attention, "线路读取失败", detail ?? "", false),
            "NO_ROUTES" => new(NoticeTone.Attention, "此账户没有可用线路", "请刷新账户与线路，或联系管理员确认线路权限和配置。", false),
            "ROUTE_ACCESS_REQUIRED" => new(NoticeTone.Attention, "当前账户没有线路访问权限", detail ?? Messages.Blocker("ROUTE_ACCESS_REQUIRED"), false),
            "ROUTES_UNAVAILABLE" => new(NoticeTone.Attention, "暂时读不到线路", "请刷新或重新登录。", false),
            "GAME_MODE_UNAVAILABLE"
                => new(NoticeTone.Attention, "没有可用的加速模式", "请同步规则后重试。", false),
            "PROCESS_RULE_MISSING" => new(NoticeTone.Attention, "缺少此游戏的规则", "正在自动同步，请稍后重试。", false),
            "BIND_FAILED" => Messages.LocalStartFailure(detail, stage)
                ?? new(NoticeTone.Attention, "进程规则暂不可用", "请重新选择进程后重试。", false),
            "PROCESS_POLICY_UPGRADE_REQUIRED" => new(NoticeTone.Attention, "规则需要更新", "请刷新目录后重试。", false),
            "PROCESS_INSTANCE_CHANGED" => new(NoticeTone.Attention, "所选进程已变化", "请重新选择后重试。", false),
            "LOCAL_RUNTIME_FAILED" => new(NoticeTone.Fault, "本机加速运行中断", "加速已停止，请查看错误详情。" + Messages.Suffix(stage, detail), true),
            "LINE_DISCONNECTED" => new(NoticeTone.Fault, "加速已断开", "请检查网络或更换线路后开始加速。", true),
            "LINE_DISCONNECTING" => new(NoticeTone.Fault, "线路已中断", "正在停止加速，完成后才能再次开始。", true),
            "LOCAL_STOP_FAILED" => new(NoticeTone.Fault, "未能停止加速", "正在停止加速，完成后才能再次开始。" + Messages.Suffix(stage, detail), true),
            "LOCAL_STOP_RECOVERED" => new(NoticeTone.Info, "加速已停止", "", true),
            "CLEANUP_INCOMPLETE" => new(NoticeTone.Attention, "清理没有完成", "请再点一次停止，确认前网络可能未恢复。" + Messages.Suffix(stage, detail), false),
            "STOP_FAILED" => new(NoticeTone.Attention, "未能停止", "请再点一次停止。" + Messages.Suffix(stage, detail), false),
            "ACCOUNT_NOT_READY" => new(NoticeTone.Attention, "账户还不能开始加速", "请先登录并刷新账户。", false),
            "ROUTE_REQUIRED"
                => new(NoticeTone.Info, "请选择线路", "", false),
            "DIRECTORY_REQUIRED"
                => new(NoticeTone.Info, "没有找到游戏程序", "可以直接开始加速，再自行启动游戏。", false),
            "MANUAL_LIST_EMPTY" => new(NoticeTone.Info, "手工列表是空的", "请先在“设置”的“兼容模式”里添加程序。", false),
            "CANDIDATE_NOT_STARTABLE"
                => new(NoticeTone.Attention, "这款游戏现在不能加速", "请刷新目录。", false),
            "CANDIDATE_UNAVAILABLE"
                => new(NoticeTone.Attention, "读不到这款游戏的规则", "请刷新目录后重试。", false),
            "SERVICE_STOPPING" => new(NoticeTone.Info, "本机加速服务正在收尾", "请稍后重试。", false),
            "SERVICE_UNREACHABLE" => new(NoticeTone.Fault, "本机加速服务没有响应", "请确认服务已安装并正在运行。", false),
            "CLIENT_VERSION_RETIRED" => new(NoticeTone.Attention, "当前版本已退役", "请通过更新按钮前往外部页面更新后再新建加速。", false),
            "SESSION_IN_PROGRESS"
                => new(NoticeTone.Info, "已有加速在进行", "请先停止当前加速。", false),
            "OPERATION_FAILED" => new(NoticeTone.Attention, "操作没有完成", "请稍后重试。" + Messages.Suffix(stage, detail), false),
            _ => new(NoticeTone.Attention, "操作没有完成", "请稍后重试。" + Messages.Suffix(stage, code), false)
        };
    }

    // 本机启动失败的说明；不属于本机启动阶段的未知代码返回 null。
    private static MessageText LocalStartFailure(string code, string stage)
    {
        // Returns null so callers can chain with ??. Explicitly listed codes match at any stage.
        // Other codes match only when stage is one of the four local start stages.
        // SERVICE_UNREACHABLE reuses Session's text, and that Session arm does not call back here,
        // so the two methods cannot loop.
        return code switch
        {
            "Unauthorized" => new(NoticeTone.Fault, "本机加速请求未获授权", "请检查客户端与服务的安装。" + Messages.Suffix(stage, code), false),
            "ManagedNetworkingUnavailable" => new(NoticeTone.Fault, "本机加速组件不可用", "请检查客户端和服务是否安装完整。" + Messages.Suffix(stage, code), false),
            "UnsupportedProtocolVersion" or "USER_SESSION_SERVICE_UNSUPPORTED"
                => new(NoticeTone.Fault, "客户端与本机服务不兼容", "请安装配套版本。" + Messages.Suffix(stage, code), false),
            "SERVICE_UNREACHABLE" => Messages.Session("SERVICE_UNREACHABLE"),
            "IPC_PROTOCOL_ERROR" => new(NoticeTone.Fault, "本机服务回复无法读取", "请检查客户端与服务版本。" + Messages.Suffix(stage, code), false),
            "PROCESS_OBSERVER_UNAVAILABLE" => new(NoticeTone.Fault, "本机进程观察不可用", "启动已结束，请检查本机服务。" + Messages.Suffix(stage, code), false),
            _ when stage is "LocalStart" or "PREPARE_IDENTITY" or "SET_SELECTED_APPLICATIONS" or "JOURNAL_CONNECTED"
                => new(NoticeTone.Fault, "本机加速启动未完成", "请查看错误详情后重试。" + Messages.Suffix(stage, code), false),
            _ => null
        };
    }

    // 把非空的阶段与代码用全角括号附在说明后面；都为空时不附加。
    private static string Suffix(string stage, string detail)
    {
        // Null, empty and whitespace-only parts are dropped before joining. Stage "LocalStart"
        // with a null detail gives "LocalStart"; with both set it gives "LocalStart / X".
        var text = string.Join(" / ",
            new[] { stage, detail }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // Returns an empty string when nothing remains, so callers can append the result without
        // checking it.
        return text.Length != 0
            ? "（" + text + "）"
            : "";
    }

    /// <summary>
    /// Maps account workflow codes to notices, and every arm sets the last flag to false. signingIn
    /// changes the wording of UNAUTHENTICATED and INVALID_REQUEST to login-form text. pending only
    /// matters for unlisted codes: it picks "result not confirmed" over "check the network".
    /// </summary>
    public static MessageText Account(string code, bool pending = false, bool signingIn = false)
    {
        // Each guarded arm must stay above the unguarded arm for the same code. If the order were
        // reversed, the signingIn wording could never match.
        return code switch
        {
            "CONTROL_IPV4_REQUIRED" or "CONTROL_IPV4_UNAVAILABLE"
                => new(NoticeTone.Attention, "需要 IPv4 网络", "暂不支持纯 IPv6 网络，请检查网络。", false),
            "REGISTERED_LOGIN_REQUIRED" => new(NoticeTone.Success, "注册成功", "请登录，验证邮箱后可领取 3 天会员。", false),
            "ACCOUNT_EMAIL_REQUESTED" => new(NoticeTone.Info, "验证邮件请求已受理", "请从邮件复制完整验证码，粘贴到验证码栏。", false),
            "ACCOUNT_EMAIL_VERIFIED" => new(NoticeTone.Success, "邮箱已验证", "3 天赠送会员已领取，账户权益已刷新。", false),
            "EMAIL_VERIFICATION_OUTCOME_UNKNOWN" => new(NoticeTone.Attention, "验证结果未确认", "请先刷新账户，确认邮箱和会员状态。", false),
            "PASSWORD_RESET_EMAIL_REQUESTED" => new(NoticeTone.Info, "找回邮件请求已受理", "若邮箱已注册，将收到邮件。请复制完整验证码。", false),
            "PASSWORD_RESET_LOGIN_REQUIRED" => new(NoticeTone.Success, "密码已重设", "请使用邮箱和新密码登录。", false),
            "EMAIL_ACCOUNT_OUTCOME_UNKNOWN" => new(NoticeTone.Attention, "邮件操作结果未确认", "请检查邮件；若刚提交新密码，请先尝试登录，再决定是否重新申请邮件。", false),
            "EMAIL_SIMULATION_UNAVAILABLE" => new(NoticeTone.Info, "模拟模式不发送或接收邮件", "请连接总控后使用邮箱功能。", false),
            "REGISTRATION_DEVICE_UNAVAILABLE" => new(NoticeTone.Attention, "无法读取注册设备标识", "本次未提交注册；已有账户仍可登录。", false),
            "REGISTRATION_DEVICE_USED" => new(NoticeTone.Attention, "此设备已注册过账户", "请登录已有账户，或通过原邮箱找回密码。", false),
            "REGISTRATION_IP_DAILY_LIMIT" => new(NoticeTone.Attention, "此网络今天的注册次数已达上限", "配额按 UTC 自然日重置；共享网络可联系管理员调整。", false),
            "REGISTRATION_NOT_CONFIGURED" => new(NoticeTone.Attention, "该操作所需配置尚未完成", "请联系管理员确认邮件服务和注册赠送会员组。", false),
            "EMAIL_SEND_COOLDOWN" => new(NoticeTone.Attention, "邮件申请过于频繁", "同一邮箱每60秒可申请一封邮件，验证邮箱和找回密码共用间隔。", false),
            "EMAIL_IP_DAILY_LIMIT" => new(NoticeTone.Attention, "此网络今天的15封邮件额度已用完", "请在下一个UTC自然日重试。", false),
            "EMAIL_TOKEN_INVALID" => new(NoticeTone.Attention, "邮箱验证码无效或已过期", "请重新申请邮件，并粘贴完整验证码。", false),
            "SIGNED_IN" => new(NoticeTone.Success, "已登录", "", false),
            "AUTO_SIGNED_IN" => new(NoticeTone.Info, "已自动登录", "", false),
            "AUTO_SIGN_IN_REFUSED" => new(NoticeTone.Attention, "自动登录没有通过", "请手动登录。", false),
            "AUTO_SIGN_IN_FAILED" => new(NoticeTone.Attention, "自动登录没有完成", "请稍后手动登录。", false),
            "SIGN_IN_NOT_REMEMBERED" => new(NoticeTone.Attention, "没能保存密码", "这次登录不受影响。", false),
            "NOTHING_REMEMBERED" => new(NoticeTone.Info, "请输入密码", "", false),
            "REAUTHENTICATED" => new(NoticeTone.Success, "已重新登录", "", false),
            "ACCOUNT_REFRESHED" => new(NoticeTone.Success, "账户已刷新", "", false),
            "REDEEMED_LOGIN_REQUIRED" => new(NoticeTone.Attention, "兑换成功，请重新登录", "账户读取时登录已失效，不要再次兑换。", false),
            "REDEEMED" => new(NoticeTone.Success, "兑换成功", "", false),
            "REDEEMED_ACCOUNT_REFRESH_REQUIRED" => new(NoticeTone.Attention, "兑换成功，权益待刷新", "请刷新账户，不要换 CDK 重复兑换。", false),
            "REENTER_PENDING_CODE" => new(NoticeTone.Attention, "上次兑换结果未确认", "请输入同一个 CDK。确认前不能兑换其他 CDK。", false),
            "TERMINATION_PENDING" => new(NoticeTone.Attention, "旧会话清理待确认", "请稍后刷新会话状态。", false),
            "SIGNED_OUT" => new(NoticeTone.Info, "已退出登录", "自动登录已关闭。", false),
            "LOGOUT_REVOCATION_PENDING" => new(NoticeTone.Attention, "退出未确认", "自动登录已关闭，请稍后再试。", false),
            "AUTO_LOGIN_DISABLE_FAILED" => new(NoticeTone.Fault, "未能关闭自动登录", "退出未继续，请检查存储权限后重试。", false),
            "LOGOUT_CLEANUP_REQUIRED" or "CLEANUP_REQUIRED"
                => new(NoticeTone.Attention, "还不能退出或切换账户", "加速清理未确认，自动登录已关闭。请稍后再试。", false),
            "CANCELLED_OUTCOME_MAY_BE_UNKNOWN" => new(NoticeTone.Attention, "已停止等待", "请求可能已生效，重试不会重复执行。", false),
            "RECOVERY_AUTHORITY_MISMATCH" => new(NoticeTone.Attention, "待处理的加速属于另一个账户", "请用原账户登录。", false),
            "ACCOUNT_RECOVERY_UNAVAILABLE" => new(NoticeTone.Fault, "本机账户记录不可用", "请检查用户目录的权限和磁盘空间。", false),
            "UNAUTHENTICATED" when signingIn => new(NoticeTone.Attention, "登录未通过", "邮箱或密码不正确。", false),
            "UNAUTHENTICATED" => new(NoticeTone.Attention, "登录已失效", "请重新登录。", false),
            "LOGIN_REVOKED" => new(NoticeTone.Attention, "登录已撤销", "请重新登录。", false),
            "INVALID_REQUEST" when signingIn => new(NoticeTone.Attention, "登录未通过", "邮箱或密码的格式不对。", false),
            "INVALID_REQUEST" => new(NoticeTone.Attention, "输入格式不对", "请填写注册邮箱；新密码至少 8 个字符，最多 72 个 UTF-8 字节；CDK 43 位。", false),
            "OPERATION_UNAVAILABLE" => new(NoticeTone.Attention, "操作不可用", "", false),
            "FORBIDDEN" => new(NoticeTone.Attention, "此账户暂时不能进行这项操作", "请刷新账户或联系管理员。", false),
            "BUSY" => new(NoticeTone.Info, "已有操作在进行", "请等它结束，或点“停止等待”。", false),
            "ACCOUNT_WIDE_STOP_CONFIRMATION_REQUIRED" => new(NoticeTone.Info, "没有切换", "切换网络需要你确认。", false),
            "ENDPOINT_NOT_CONFIGURED" => new(NoticeTone.Attention, "缺少服务器配置", "账户功能暂不可用，请重新安装。", false),
            "ENDPOINT_CONFIGURATION_INVALID" => new(NoticeTone.Fault, "服务器配置无效", "请重新安装或联系管理员。", false),
            "SIGN_IN_REQUIRED" => new(NoticeTone.Info, "请先登录", "", false),
            _ when pending => new(NoticeTone.Attention, "结果未确认", "请稍后重试。", false),
            _ => new(NoticeTone.Attention, "操作未完成", "请检查网络后重试。", false)
        };
    }

    /// <summary>
    /// True for exactly four codes, and null gives false. Each of the four codes also has its own
    /// arm in Account.
    /// </summary>
    public static bool IsSessionAccountError(string code)
    {
        return code is "UNAUTHENTICATED" or "LOGIN_REVOKED" or "FORBIDDEN" or "TERMINATION_PENDING";
    }

    // 没有测速数据时显示连字符。
    public static string Latency(double? milliseconds)
    {
        // The "0.#" format keeps at most one decimal: 12.34 gives "12.3 ms" and 12.0 gives "12
        // ms".
        return milliseconds is {} value
            ? $"{value:0.#} ms"
            : "-";
    }

    public static string Loss(double? percent)
    {
        // Same one-decimal format as Latency: 0.56 gives "0.6%". A missing value shows a hyphen.
        return percent is {} value
            ? $"{value:0.#}%"
            : "-";
    }

    // 探测未产出结果时显示破折号。
    public static string ProbeLoss(double? percent)
    {
        // Truncates instead of rounding, so 2.9 shows "2%". A missing value shows an em dash
        // rather than the hyphen that Loss uses.
        return percent is {} value
            ? $"{Math.Truncate(value):0}%"
            : "—";
    }

    public static string LocalLink(LocalLinkKind kind)
    {
        // Any value other than the three named members gives the unrecognised text.
        return kind switch
        {
            LocalLinkKind.Wired => "有线网络",
            LocalLinkKind.Wireless => "无线网络",
            LocalLinkKind.Other => "其他连接",
            _ => "未识别",
        };
    }

    // 登录与兑换被拒绝时的文案；没有对应文案时返回 null。
    public static MessageText Denial(string kind, UserAccountWorkflowResult result)
    {
        // Matches on the tuple of kind, outcome and code, so result must not be null. kind is
        // compared with the literal strings "login" and "redeem". The UNAVAILABLE redeem arm fires
        // only when the not-applied status is 409 Conflict. Every other combination returns null,
        // and the caller must supply its own text.
        return (kind, result.Outcome, result.Code) switch
        {
            ("login", UserAccountWorkflowOutcome.AuthenticationRequired,
                "UNAUTHENTICATED")
                => new(NoticeTone.Attention, "登录未通过", "邮箱或密码不正确。", false),
            ("login", UserAccountWorkflowOutcome.Failed, "INVALID_REQUEST")
                => new(NoticeTone.Attention, "登录未通过", "邮箱或密码的格式不对。", false),
            ("redeem", UserAccountWorkflowOutcome.Failed,
                "INVALID_REQUEST")
                => new(NoticeTone.Attention, "CDK 无效", "格式不对，请核对后重新输入。", false),
            ("redeem", UserAccountWorkflowOutcome.Failed, "NOT_FOUND" or "CONFLICT")
                => new(NoticeTone.Attention, "CDK 无效", "不存在、已使用或已失效，没有发生兑换。", false),
            ("redeem", UserAccountWorkflowOutcome.Failed, "UNAVAILABLE")
                when result.NotAppliedRedemptionStatus == HttpStatusCode.Conflict
                => new(NoticeTone.Attention, "CDK 未能兑换", "服务器未接受本次兑换，未增加账户权益。", false),
            _ => null
        };
    }

    public static string RouteReadErrors(IReadOnlyDictionary<string, string> errors)
    {
        // Both a null map and an empty map give an empty string. Otherwise each entry becomes one
        // "key: value" line, in the dictionary's enumeration order.
        return errors is null
            ? ""
            : string.Join(Environment.NewLine,
                errors.Select(error => $"{error.Key}: {error.Value}"));
    }

    // 故障说明；有线路读取错误时附在第一句后面。
    public static FaultBrief Fault(SessionSnapshot session)
    {
        // Builds the base brief first; SessionFault returns three empty strings for phases it does
        // not describe.
        var brief = Messages.SessionFault(session);
        var errors = Messages.RouteReadErrors(session.RouteReadErrors);
        // A non-destructive with copy that appends the error lines to What on a new line. The
        // other parts of the brief are unchanged, and the brief is returned as-is when there are
        // no errors.
        return errors.Length != 0
            ? brief with { What = brief.What + Environment.NewLine + errors }
            : brief;
    }

    private static FaultBrief SessionFault(SessionSnapshot session)
    {
        // Arms are checked top to bottom. StatusUnconfirmed wins over any phase. A line failure in
        // LocalLost or Failed is checked before the other LocalLost and Failed arms. For example,
        // Phase Failed with ReasonCode "Unauthorized" and stage "S" reaches the LocalStartFailure
        // arm. The brief then takes that notice's title, a fixed middle sentence, and its detail
        // ending in "（S / Unauthorized）".
        return session switch
        {
            { StatusUnconfirmed: true } => new(
                "本机服务没有响应。",
                "本机服务没有响应。",
                "请稍后重试。"),
            { Phase: SessionPhase.Stopping } => new(
                "正在停止。",
                "正在停止加速。",
                "请稍候。"),
            { Phase: SessionPhase.LocalLost or SessionPhase.Failed } when
                ManagedTunnelDisconnectReason.IsLineFailure(
                    session.ReasonCode) => new(
                "线路异常：" + (session.ReasonCode switch
                {
                    "EntryConnectionTimeout" => "30 秒内没有连上入口。",
                    "RouteUnavailable" => "线路已不可用。",
                    _ => "入口连接中断。"
                }),
                "游戏已回到普通网络。",
                "可以开始加速或更换线路。"),
            { Phase: SessionPhase.LocalLost } => session.ReasonCode switch
            {
                "PolicyRevoked" => new(
                    "这款游戏的规则已撤销，加速已停止。",
                    "游戏已回到普通网络。",
                    "暂时不能加速这款游戏。"),
                "SystemPowerTransition" => new(
                    "加速已结束。",
                    "游戏已回到普通网络。",
                    "需要时请开始加速。"),
                _ => new(
                    "本机的加速连接中断了。",
                    "游戏已回到普通网络。",
                    "可以开始加速。")
            },
            { Phase: SessionPhase.ServerTerminated } => new(
                "服务器结束了这次加速。",
                "游戏已回到普通网络。",
                "服务未提供具体结束原因。"),
            { Phase: SessionPhase.Failed } when
                session.ReasonCode == "PROCESS_OBSERVER_UNAVAILABLE" => new(
                "暂时无法识别游戏进程。",
                "没有开始加速。",
                "可以再次开始。"),
            { Phase: SessionPhase.Failed } when
                session.ReasonCode == "OPERATION_UNAVAILABLE" => new(
                "操作不可用",
                "",
                ""),
            { Phase: SessionPhase.Failed } when
                Messages.LocalStartFailure(session.ReasonCode,
                    session.FailureStage) is { } local => new(
                local.Title,
                "游戏仍走普通网络。",
                local.Detail),
            { Phase: SessionPhase.Failed } => new(
                "这次启动没有完成。",
                "游戏仍走普通网络。",
                "请查看错误详情后再开始。"),
            _ => new("", "", "")
        };
    }

    public static string PhaseLabel(SessionPhase phase)
    {
        // Only Active gives the accelerating label; every other phase reads as not accelerating.
        return phase == SessionPhase.Active
            ? "加速中"
            : "未加速";
    }

    public static string PhaseCode(SessionPhase phase)
    {
        // Returns the same text as PhaseLabel for every phase.
        return PhaseLabel(phase);
    }

    // 用户可见的阶段说明。
    public static string PhaseStep(SessionPhase phase)
    {
        // Only the four in-progress phases produce step text; all others give an empty string.
        return phase switch
        {
            SessionPhase.Preparing => "正在核对规则…",
            SessionPhase.AwaitingSession => "正在连接服务器…",
            SessionPhase.StartingTunnel => "正在建立连接…",
            SessionPhase.Stopping => "正在停止…",
            _ => ""
        };
    }

    // 承载状态三态：None 不画、Sent 已经发出、Answered 有来有回。
    public static Carriage Carried(SessionSnapshot session)
    {
        // Nothing is drawn unless the session is active, not interrupted and its status is
        // confirmed.
        if (session.Phase == SessionPhase.Active
            && !session.Interrupted
            && !session.StatusUnconfirmed)
        {
            // Manual targets depend only on an authenticated return and never report Sent. A null
            // Target fails this test and takes the process path below.
            if (session.Target?.Mode == TargetMode.Manual)
            {
                return session.AuthenticatedReturnObserved
                    ? Carriage.Answered
                    : Carriage.None;
            }
            // A return seen from the selected process gives Answered whether or not a packet
            // commit was recorded. Without a return, a committed packet gives Sent.
            if (!session.SelectedProcessReturnObserved)
            {
                return session.SelectedProcessPacketCommitted
                    ? Carriage.Sent
                    : Carriage.None;
            }
            return Carriage.Answered;
        }
        return Carriage.None;
    }

    public static bool ProcessIdentityUnavailable(SessionSnapshot session)
    {
        // True only while active and confirmed, before any packet or return is recorded for the
        // selected process, and only while the observation equals IDENTITY_UNAVAILABLE. Once
        // traffic is recorded, it stays false.
        return session.Phase == SessionPhase.Active
            && !session.Interrupted
            && !session.StatusUnconfirmed
            && !session.SelectedProcessPacketCommitted
            && !session.SelectedProcessReturnObserved
            && session.ProcessObservation == "IDENTITY_UNAVAILABLE";
    }

    public static bool ProcessObserverUnavailable(SessionSnapshot session)
    {
        // Routes with GameMode "ROUTE" are exempt. A null Target gives a null GameMode, which is
        // not "ROUTE", so the check still applies. Unlike the neighbouring checks, Interrupted is
        // not tested here.
        return session.Phase == SessionPhase.Active
            && session.Target?.GameMode != "ROUTE"
            && !session.StatusUnconfirmed
            && !session.ProcessObserverAvailable;
    }

    public static bool Accelerating(SessionSnapshot session)
    {
        // Reads UiState rather than Phase, and HideStatus suppresses the result even when UiState
        // is Active.
        return session.UiState == AccelerationUiState.Active && !session.HideStatus;
    }

    public static string PhaseLabel(SessionSnapshot session)
    {
        // Reads UiState, so the result can differ from PhaseLabel(session.Phase) when the two
        // disagree.
        return session.UiState == AccelerationUiState.Active
            ? "加速中"
            : "未加速";
    }

    public static string PhaseCode(SessionSnapshot session)
    {
        // Returns the same text as PhaseLabel(session).
        return PhaseLabel(session);
    }

    public static string ReturnObservation(SessionSnapshot session)
    {
        // Checked in priority order: unconfirmed status, interruption, traffic on the route,
        // address-based mode, then the manual or default hint.
        if (session.StatusUnconfirmed)
        {
            return "本机连接状态暂未确定";
        }
        if (session.Interrupted)
        {
            return "本机连接已中断";
        }
        // Carried already requires an active, uninterrupted, confirmed session, so this arm only
        // fires on traffic from a live session.
        if (Carried(session) != Carriage.None)
        {
            return "数据正在走加速线路";
        }
        if (session.Target?.GameMode == "ROUTE")
        {
            return "按目标地址加速";
        }
        // A null Target is not Manual and gets the default start-the-game hint.
        return session.Target?.Mode == TargetMode.Manual
            ? "启动列表里的程序即可"
            : "启动游戏即可";
    }

    public static string CandidateState(string state)
    {
        // MATERIALIZATION_REQUIRED is the one usable state. Any unlisted value, including null,
        // reads as unusable.
        return state switch
        {
            "MATERIALIZATION_REQUIRED" => "可以使用",
            "REVOKED" => "已撤销",
            "EXPIRED" => "已过期",
            "NOT_INSTALLED" => "规则未下载",
            "UPDATE_INCOMPLETE" => "更新未完成",
            _ => "无法使用"
        };
    }

    // 候选状态的原因，和主状态分开给出，可用时留空。
    public static string CandidateStateDetail(string state)
    {
        // Uses the same keys as CandidateState. The usable state gives an empty reason, and
        // unlisted states advise refreshing the directory.
        return state switch
        {
            "MATERIALIZATION_REQUIRED" => "",
            "REVOKED" => "这款游戏的规则已撤销，不能加速。",
            "EXPIRED" => "这款游戏的规则已过期，不能加速。",
            "NOT_INSTALLED" => "规则还没有下载完成。",
            "UPDATE_INCOMPLETE" => "规则更新没有完成，暂时不能加速。",
            _ => "规则无法使用，请刷新目录。"
        };
    }

    // 把就绪判定的短代号改成可读的一句话；未知代号原样返回。
    public static string Blocker(string code)
    {
        // An unlisted code is returned unchanged, so null gives null. Session's
        // ROUTE_ACCESS_REQUIRED arm uses this method's text when detail is null.
        return code switch
        {
            "SERVICE" => "本机加速服务没有响应",
            "SIGN_IN" => "尚未登录",
            "REAUTH" => "需要重新登录",
            "ACCOUNT_STALE" => "账户信息需要刷新",
            "ACCOUNT_STATUS" => "账户状态异常",
            "NO_ROUTE" => "没有可用线路",
            "VERIFY_EMAIL_FOR_ROUTES" => "可在账户页验证邮箱领取 3 天会员；已有会员请刷新账户权益。",
            "ROUTE_ACCESS_REQUIRED" => "请在账户页兑换会员或刷新已有权益；仍无权限请联系管理员。",
            "DIRECTORY" => "没有找到游戏程序，不影响加速",
            "CANDIDATE" => "这款游戏现在不能加速",
            "GAME_MODE_UNAVAILABLE" => "此游戏暂无可用模式",
            "MANUAL_EMPTY" => "手工列表是空的",
            "BUSY" => "有操作正在进行",
            "SESSION" => "已有加速在进行或待清理",
            "RECOVERY" => "有上次的加速需要先处理",
            _ => code
        };
    }

    // 安装记录读取与安装目录查找的进度和结果。
    public static MessageText Discovery(string code, int count = 0, int checks = 0, long kib = 0)
    {
        // count is interpolated only into the DONE, PARTIAL and MATCH_DONE texts. An unlisted code
        // gives an empty title and detail with Info tone.
        return code switch
        {
            "SCANNING" => new(NoticeTone.Info, "正在读取安装记录", "可以随时取消。", false),
            "DONE" => new(NoticeTone.Info, $"读到 {count} 条安装记录", "", false),
            "PARTIAL" => new(NoticeTone.Attention, $"读到 {count} 条安装记录（不完整）", "找不到时可以手动选择目录。", false),
            "CANCELED" => new(NoticeTone.Info, "已取消读取", "", false),
            "UNAVAILABLE" => new(NoticeTone.Attention, "暂时读不到安装记录", "可以手动选择安装目录。", false),
            "MATCHING" => new(NoticeTone.Info, "正在查找安装目录", "", false),
            "MATCH_DONE" => new(NoticeTone.Info, $"找到 {count} 个安装目录", "请选择一个。", false),
            "MATCH_NONE" => new(NoticeTone.Info, "没有找到安装目录", "可以手动选择。", false),
            "MATCH_CANCELED" => new(NoticeTone.Info, "已取消查找", "", false),
            "HINTS_UNAVAILABLE" => new(NoticeTone.Attention, "无法自动查找", "请手动选择安装目录。", false),
            "MATCH_UNAVAILABLE" => new(NoticeTone.Attention, "暂时无法查找", "可以手动选择目录。", false),
            "INSPECT_UNAVAILABLE" => new(NoticeTone.Attention, "暂时读不到安装信息", "请稍后重试或刷新目录。", false),
            _ => new(NoticeTone.Info, "", "", false)
        };
    }

    /// <summary>
    /// Return type of Carried. None is zero, so a default value means nothing to draw.
    /// </summary>
    public enum Carriage
    {
        None = 0,
        /// <summary>
        /// Produced only for non-manual targets once a packet is committed but no return has been
        /// seen.
        /// </summary>
        Sent = 1,
        /// <summary>
        /// Manual targets reach this through an authenticated return; others reach it through a
        /// return seen from the selected process.
        /// </summary>
        Answered = 2,
    }
}
