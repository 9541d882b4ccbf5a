using ZALNEVIK.Core.Mixing;

namespace ZALNEVIK.Remote;

/// <summary>
/// 곡 재생기의 한 시점 상태 — 원격 서버가 폰으로 보내고 폰이 다시 그리는 값.
///
/// 메시지는 지나간 한 장면이 아니라 <b>현재 상태</b>를 보낸다.
///
/// 서버가 보낸 것을 폰이 고치지 못하게 레코드로 둔다.
/// </summary>
public sealed record RemotePlayerState
{
    public static readonly RemotePlayerState Empty = new RemotePlayerState();

    public long? SongId { get; init; }
    public string? Artist { get; init; }
    public string? Title { get; init; }
    public bool IsPlaying { get; init; }
    /// <summary>
    /// Defaults to idle, so Empty never counts as running.
    /// </summary>
    public bool IsIdle { get; init; } = true;
    public bool IsLoading { get; init; }
    public bool IsMixing { get; init; }
    public bool HasNext { get; init; }
    public long DurationMs { get; init; }
    public long PositionMs { get; init; }
    public long TakenAt { get; init; }
    public int Pitch { get; init; }
    public int Tempo { get; init; }
    public bool IsMidi { get; init; }
    public bool GuideVoiceOn { get; init; } = true;
    public int Volume { get; init; }
    public int FontScale { get; init; }

    /// <summary>실제로 재생이 진행 중인지 — 재생 중이면서 대기·로딩 상태가 아닐 때.</summary>
    public bool IsRunning => IsPlaying && !IsIdle && !IsLoading;

    /// <summary>
    /// 상태를 찍은 시각 이후 흐른 시간을 템포 비율로 더해 <paramref name="now"/> 시점의 재생 위치를 추정한다.
    /// 결과는 0과 곡 길이(길이를 모르면 상한 없음) 사이로 자른다.
    /// </summary>
    public long PositionAt(long now)
    {
        // Elapsed time is floored at zero, so a now earlier than TakenAt never moves the position
        // backwards. Only a running state advances.
        long advanced = IsRunning
            ? (long)(Math.Max(0L, now - TakenAt) * SongAdjust.TempoRatio(Tempo))
            : 0L;
        // A DurationMs of zero or less means the length is unknown, so there is no upper bound.
        return Math.Clamp(PositionMs + advanced, 0L, DurationMs > 0L ? DurationMs : long.MaxValue);
    }

    /// <summary>재생 위치와 찍은 시각만 빼고 나머지가 모두 같은지.</summary>
    public bool SameExceptPosition(RemotePlayerState other)
    {
        // Both copies zero the position and the time taken, so record value equality compares only
        // the remaining members.
        return this with { PositionMs = 0L, TakenAt = 0L } == other with { PositionMs = 0L, TakenAt = 0L };
    }
}
