using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 제안 · 연결 후보 설명 상태 - 두 곡의 같은/연결 의미 판단.
/// </summary>
internal sealed record LyricsProposal(
    LyricsProposalKind Kind,
    string SongKey,
    string OtherKey,
    IReadOnlyList<string> Group,
    string TargetKey,
    double OffsetSeconds,
    string Message,
    string AcceptLabel);

/// <summary>
/// 한 곡에 맞춰 고를 가이드 후보 - 경로와 보정 초.
/// </summary>
internal readonly record struct LyricsGuidePair(string GuidePath, double OffsetSeconds);

/// <summary>
/// 한 곡에 맞추는 관계 후보 - 가사 키, 미리보기, 파생 이유, 보정 초.
/// </summary>
internal sealed record LyricsLinkCandidate(string LyricsKey, string Preview, string Reason, double OffsetSeconds);

/// <summary>
/// 중복으로 모인 문집 묶음과 무시 여부.
/// </summary>
internal sealed record LyricsDuplicateGroup(IReadOnlyList<LyricsSetInfo> Members, bool Ignored);
