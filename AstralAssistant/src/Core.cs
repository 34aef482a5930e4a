/*
 * Records hold lineup heroes, candidate picks, tiered chips and per hero-and-chip scores.
 * Recommendation pairs a chip with an optional Score and derives every display string from it. A
 * null Score gives a no-data label or an em dash, and its Earnings label picks the benefit
 * direction and colours.
 */
namespace AstralAssistant;

/// <summary>阵容中的英雄。</summary>
public sealed record Hero(int Id, string Name, string Position)
{
    public string Display => $"{Name} · {Position}";
}

/// <summary>候选英雄。</summary>
public sealed record Choice(string Id, string Name);

/// <summary>带等级的装备。</summary>
public sealed record Chip(int Id, string Name, int Tier)
{
    /// <summary>
    /// Tiers outside 1 to 3 give an empty name.
    /// </summary>
    public string TierName => Tier switch { 1 => "初级", 2 => "中级", 3 => "高级", _ => "" };
}

/// <summary>一个「英雄 × 装备」组合的统计得分。</summary>
public sealed record Score(
    int Hero, int Item,
    double? Lower, double? Efficiency, double? Combined,
    int Appearances, double? WinRate, double? PickRate, string Earnings);

/// <summary>一条可展示的推荐：装备 + 它在当前阵容下的得分（Score 为 null 表示未命中）。</summary>
public sealed record Recommendation(Chip Chip, Score? Score)
{
    /// <summary>
    /// Signed section format: 1.234 gives "+1.23" and -0.5 gives "-0.50", always with a dot decimal
    /// point; null, NaN or infinity give an em dash.
    /// </summary>
    static string Number(double? n) =>
        n is { } v && double.IsFinite(v) ? v.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Expects values already in percent units: 52.34 gives "52.3%".
    /// </summary>
    static string Percent(double? n) =>
        n is { } v && double.IsFinite(v) ? $"{v.ToString("0.0")}%" : "—";

    public string Name => Chip.Name;
    public string TierName => Chip.TierName;
    /// <summary>
    /// Null when there is no Score.
    /// </summary>
    public double? Value => Score?.Combined;
    public string Combined => Score is null ? "暂无数据" : Number(Value);
    public string Lower => Number(Score?.Lower);
    public string Efficiency => Number(Score?.Efficiency);
    /// <summary>
    /// A missing Score counts as zero appearances, so SmallSample is true for it.
    /// </summary>
    public int Appearances => Score?.Appearances ?? 0;
    /// <summary>样本量过小（不足 100 次出场），统计结论可靠性差。</summary>
    public bool SmallSample => Appearances < 100;
    public string Earnings => Score is null ? "暂无数据" : Score.Earnings + (SmallSample ? "（样本不足）" : "");
    /// <summary>
    /// N0 adds group separators, so 1234 reads as 1,234 in many cultures.
    /// </summary>
    public string SampleText => Score is null ? "暂无数据" : $"出场 {Appearances:N0} 次";
    public string WinRate => Percent(Score?.WinRate);
    public string PickRate => Percent(Score?.PickRate);

    /// <summary>正收益显著/偏向正 → 1，负收益显著/偏向负 → -1，其余 → 0。</summary>
    public int BenefitDirection => Score?.Earnings switch { "正收益显著" or "偏向正收益" => 1, "负收益显著" or "偏向负收益" => -1, _ => 0 };

    /// <summary>卡片底色（随收益方向）。</summary>
    public string CardColor => Score?.Earnings switch
    {
        "正收益显著" => "#E2F3EB",
        "偏向正收益" => "#EDF6F1",
        "负收益显著" => "#F8EEEB",
        "偏向负收益" => "#FBF2EF",
        _ => "#F1F1EF",
    };

    /// <summary>强调色（同上）。</summary>
    public string Accent => Score?.Earnings switch
    {
        "正收益显著" => "#146C55",
        "偏向正收益" => "#267B70",
        "负收益显著" => "#A83B35",
        "偏向负收益" => "#A85A4D",
        _ => "#78747A",
    };
}
