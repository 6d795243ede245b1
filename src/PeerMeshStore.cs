using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MessagePack;

namespace PribeZa
{
    /// <summary>
    /// 수신한 mesh 보고의 원본 저장소.
    /// (reporter -> target) pair key이므로 자기 자신이 포함됐는지는 단방향 저장으로 판별 못 한다.
    /// </summary>
    public sealed class PeerMeshStore : ILinkWitnessSource
    {
        public const int TtlMs = 15000;
        public const int StaleMs = 5000;

        /// <summary>
        /// PingMs(서버 왕복/2) 는 1.4 경로(서버 - 송신 라우터 - 서버 - 수신 라우터 - 서버) 대칭성을
        /// 가정하므로, 직접 경로(ProbeRttMs) 단독 판정에는 서버 왕복 몫이 통째로 들어간다(PCs=69, 학습 세션 2026-09-08: RTT≈14.8ms).
        /// 보고자 시각 두 속도 차이(pipeline-delay-probe.md §2)로 구한 파이프라인 몫(송신측 1블록 + 수신측 재생 버퍼)을
        /// PingMs 유도가 아닌 경로에 한해 추정치로 최대치까지 더한다.
        /// 잡음이 큰 날(네트워크 과부하 세션의 중앙값 -278ms) 음수가 5초 평활로 새어 왕복 몫을 깎고,
        /// 재생 쪽 분(-265ms)이 송신 쪽 분(+13ms)과 섞인 상선 평균(≈-140ms)이 올라와 전파가 실제보다 낮게 표시됐다.
        /// 정상 BT 세션 실데이터가 +7~13 수준이라 0 하한 + 250ms 상한으로 둔다(수신 측 직접 계측 전까지).
        /// </summary>
        public const double MaxPipelineAllowanceMs = 250d;
        public const int MaxPayloadBytes = 8192;
        public const int MaxNestingDepth = 8;
        public const int MaxNameChars = 64;
        /// <summary>호출자가 Environment.TickCount64 를 건네주므로 자정 래핑은 나오지 않는다(학습 세션 2026-10-06: SilentMs=-2789).</summary>
        public const int CleanupIntervalMs = 5000;
        /// <summary>
        /// Reporter names are compared ordinally, the same as the link keys and the removal checks.
        /// </summary>
        private readonly ConcurrentDictionary<string, (double halfMs, long atTick)> pipelineAllowance
            = new(StringComparer.Ordinal);
        readonly ConcurrentDictionary<(string Reporter, string Target), MeshLink> links = new();
        private long lastCleanupTick;

        /// <summary>한 방향 지연 추정: split → 보고된 경로(ProbeRttMs/2 → PingMs/2) 순, 경로 유도 시에만 파이프라인 몫을 더한다.</summary>
        public double EstimateOneWayMs(string reporter, in MeshLink link, out MeshOneWayBasis basis)
        {
            return EstimateOneWayMs(reporter, in link, Environment.TickCount64, out basis);
        }

        internal double EstimateOneWayMs(string reporter, in MeshLink link, long now, out MeshOneWayBasis basis)
        {
            double baseMs = link.OneWayMs(out basis);
            // Only a ping-derived estimate gets the allowance. Split and probe-based values are
            // returned unchanged.
            if (basis != MeshOneWayBasis.PingHalf) return baseMs;
            if (pipelineAllowance.TryGetValue(reporter, out var rec)
                && unchecked(now - rec.atTick) <= TtlMs
                && rec.halfMs > 0d) {
                basis = MeshOneWayBasis.PingPlusPipeline;
                return baseMs + rec.halfMs;
            }
            return baseMs;
        }

        /// <summary>표·진단 표시용 기여분. 아직 reporter 의 새 보고가 도착하지 않았다면(갱신 전 4건의 RttRun6 구간) -1.</summary>
        public double GetPipelineAllowanceMs(string reporter)
        {
            return pipelineAllowance.TryGetValue(reporter, out var record) ? record.halfMs : -1d;
        }

        /// <summary>같은 보고의 PingMs 유도 행 중앙값 half = 한 방향 파이프라인 몫의 추정치(pipeline-delay-probe.md §2.3).
        /// 일상 학습 세션 12건 실데이터(송신 측 4건 평균 13ms, 재생 측 3건 평균 -138, 중앙값 -114)는
        /// 재생 측 분이 큰 음수 쪽으로 치우쳐 상선 평균 -20~-31ms 를 보였다 → 중앙값으로 단일 잡음/재생 상선을 배제하고 0 하한.
        /// 상한 없이 음수 원값을 쓰면 잡음이 큰 날(네트워크 과부하 세션 중앙값 -278ms)의 5초 평활 합이 관측 왕복/2 를 깎아 왕복 몫이 통째로 사라졌다.</summary>
        private static double MedianPipelineHalf(List<PeerMeshEntry> entries)
        {
            Span<double> samples = stackalloc double[16];
            int n = 0;
            foreach (var e in entries) {
                if (n >= samples.Length) break; // 보고당 16행 상한과 일치
                // Rows where the probe RTT is below the server ping would give a negative half, so
                // they are skipped. For example, probe 40 and ping 26 give a half of (40-26)/2 = 7
                // ms.
                if (e == null || e.PingMs < 0 || e.ProbeRttMs < 0 || e.ProbeRttMs < e.PingMs) continue;
                samples[n++] = (e.ProbeRttMs - e.PingMs) / 2d;
            }
            if (n == 0) return -1d;
            var valid = samples.Slice(0, n);
            valid.Sort();
            // The result is capped at MaxPipelineAllowanceMs. The -1 returned above means no
            // sample, and the caller treats it as "remove".
            return Math.Min(
                n % 2 == 1 ? valid[n / 2] : (valid[n / 2 - 1] + valid[n / 2]) / 2d,
                MaxPipelineAllowanceMs);
        }

        /// <summary>보고 payload 생성. 단일 스레드(UI 틱) 전제. 시계는 송신 블록(MPMS)과 같은 Environment.TickCount64.
        /// 필터 이력 없는 직전 1행은 Age 0 으로 담겨 수신 도달 시 수신측 RTT≈0 측정으로 둔갑했다
        /// (학습 세션 2026-09-02: OTHER=1/RX_RTT0.0xN=322) → 평활/필터링된 측정만, 수신 측은 이 시각을 그대로 돌려보내며
        /// (서버가 lastRecvAnyTick 이전으로 되돌리지 않는다) 경과를 더한다. payload 약 20 + 17xN(최대 16행 = 292) 바이트.</summary>
        /// <remarks>식별은 NetworkSnapshot.ConnectionInfo 에 이미 계산돼 있다
        /// (UserId: 원본 문자열, IsMe, UserName). LastMessageSent.TotalSeconds 는 양방향 ping
        /// (비디오 전용 클라이언트 측정 전까지 오디오만 측정 — 상대가 보는 통화 작동의 유일한 지표,
        /// pipeline-delay-probe.md §2.2).</remarks>
        public static byte[]? BuildReportBytes(ConnectionInfo[] connections)
        {
            List<PeerMeshEntry>? entries = null;
            long nowTick = Environment.TickCount64;
            foreach (var conn in connections) {
                if (conn is null || conn.IsMe || string.IsNullOrWhiteSpace(conn.UserName)) continue;
                var entry = new PeerMeshEntry {
                    UserName = conn.UserName,
                    UserId = conn.UserId ?? "",
                };
                // PingTime is in seconds. For example, 0.026 s becomes 26 ms.
                if (conn.PingUpdatedAtTick > 0 && conn.PingTime > 0)
                    entry.PingMs = ClampMs(conn.PingTime * 1000.0);
                long probeTick = conn.ProbeRttUpdatedAtTick;
                if (probeTick > 0 && conn.ProbeRttMs > 0) {
                    entry.ProbeRttMs = ClampMs(conn.ProbeRttMs);
                    // Age is measured from the probe update on the same TickCount64 clock and
                    // clamped to 0..int.MaxValue.
                    entry.AgeMs = (int)Math.Clamp(nowTick - probeTick, 0L, int.MaxValue);
                    if (conn.HasSplitLatency) {
                        entry.NetRttMs = ClampMs(conn.NetRttMs);
                        entry.ForwardMs = ClampMs(conn.ForwardLatencyMs);
                        entry.BackwardMs = ClampMs(conn.BackwardLatencyMs);
                    }
                }
                // A connection with neither a ping nor a probe value is not reported at all, even
                // if it has a silence time.
                if (entry.PingMs < 0 && entry.ProbeRttMs < 0) continue;
                long anyTick = conn.LastRecvAnyTick;
                if (anyTick > 0)
                    entry.SilentMs = ClampMs(nowTick - anyTick);
                (entries ??= new List<PeerMeshEntry>(connections.Length)).Add(entry);
            }
            if (entries is null || entries.Count == 0) return null;
            if (entries.Count > 16) {
                // 보고당 행 상한: 확보된 직접 경로 우선. 상한으로 잘린 대상이 그 보고자의 상한 초과분
                // 1%/2% 경로 체크에서 빠져 kEvict/kRescan 이 조용해진다(PCs=65: 304행에서 NC 1건).
                entries.Sort((a, b) => (b.ProbeRttMs >= 0 ? 1 : 0).CompareTo(a.ProbeRttMs >= 0 ? 1 : 0));
                // Only the first 16 rows survive, so ping-only targets are the first to be cut.
                entries.RemoveRange(16, entries.Count - 16);
            }
            return MessagePackSerializer.Serialize(new PeerMeshReport { Entries = entries });
        }

        private static int ClampMs(double ms)
        {
            if (!double.IsFinite(ms) || ms < 0d) return -1;
            // Non-finite and negative values become the -1 sentinel. Larger values are cut to
            // int.MaxValue before the cast so it cannot overflow. Math.Round uses banker's
            // rounding, so 2.5 becomes 2.
            return (int)Math.Round(Math.Min(ms, int.MaxValue));
        }

        /// <summary>
        /// 수신 payload 적용. 보고자 단위 교체, 자기 자신 누락도 관측으로 간주한다(O(n²) 스캔 회피).
        /// 검증 없이 진단창 표시·Peer 목록 갱신에 쓰이므로 항목별 상세는 AppLog 에 남기지 않는다 — 크고(✕16) 스팸 비용·donor 마찰.
        /// </summary>
        public void ApplyReport(string reporterName, byte[] payload)
        {
            ApplyReport(reporterName, payload, Environment.TickCount64);
        }

        internal void ApplyReport(string reporterName, byte[] payload, long now)
        {
            if (string.IsNullOrWhiteSpace(reporterName) || payload == null || payload.Length == 0) return;
            if (payload.Length > MaxPayloadBytes) return;
            // 과중첩은 계약 위반: 규약 깊이는 객체>엔트리(2). 65KB UDP 인입에서 재귀 역직렬화로
            // 스택 보호 안 된 관리 코드의 StackOverflow 프로세스 종료.
            if (!AudioPacketMessagePack.IsBoundedValue(payload, MaxNestingDepth)) return;
            PeerMeshReport? report;
            // Any deserialization failure discards the whole report, and links stored earlier stay
            // untouched.
            try { report = MessagePackSerializer.Deserialize<PeerMeshReport>(payload, UntrustedOptions); }
            catch (Exception) { return; }
            // Version 0 (an absent or default field) is refused along with a missing entry list.
            if (report?.Entries is null || report.Version < 1) return;

            HashSet<string>? targets = null;
            int accepted = 0;
            foreach (var e in report.Entries) {
                if (e is null || string.IsNullOrWhiteSpace(e.UserName)) continue;
                // Names and ids are cut to MaxNameChars, so two names that share their first 64
                // chars map to the same key.
                string target = Truncate(e.UserName);
                if (string.Equals(target, reporterName, StringComparison.Ordinal)) continue;
                // The cap is counted after the self-row and blank-name skips, so up to 16 other
                // targets are stored per report.
                if (accepted >= 16) break;
                accepted++;
                (targets ??= new HashSet<string>(StringComparer.Ordinal)).Add(target);
                links[(reporterName, target)] = new MeshLink(
                    Truncate(e.UserId ?? ""),
                    e.PingMs,
                    e.ProbeRttMs,
                    e.NetRttMs,
                    e.ForwardMs,
                    e.BackwardMs,
                    e.AgeMs,
                    now,
                    e.SilentMs);
            }
            // The median runs over all rows of the payload, including rows skipped above for
            // naming the reporter or for falling past the 16-row cap.
            double half = MedianPipelineHalf(report.Entries);
            // A report with no usable ping/probe pair removes the reporter's allowance instead of
            // leaving an older one in place.
            if (half >= 0) pipelineAllowance[reporterName] = (half, now);
            else pipelineAllowance.TryRemove(reporterName, out _);
            // 같은 보고의 항목만 새로고침한다(16행으로 잘린 보고에서 안 본 대상의 감시 목격 이력을 지우지 않음).
            foreach (var key in links.Keys) {
                // Any link from this reporter whose target is missing from this report is dropped.
                // A report with no accepted rows leaves targets null and so clears every link of
                // that reporter.
                if (string.Equals(key.Reporter, reporterName, StringComparison.Ordinal)
                    && (targets is null || !targets.Contains(key.Target)))
                    links.TryRemove(key, out _);
            }
            // Periodic cleanup is driven only by incoming reports. If no reports arrive, expired
            // entries stay until a snapshot, a lookup or RemoveExpired drops them.
            if (unchecked(now - lastCleanupTick) >= CleanupIntervalMs) {
                lastCleanupTick = now;
                RemoveExpired(now);
            }
        }

        public int Count => links.Count;

        /// <summary>주기 정리. TTL 지난 항목 제거.</summary>
        public void RemoveExpired(long now)
        {
            foreach (var kv in links) {
                if (unchecked(now - kv.Value.ReceivedAtTick) > TtlMs) links.TryRemove(kv.Key, out _);
            }
            foreach (var kv in pipelineAllowance) {
                if (unchecked(now - kv.Value.atTick) > TtlMs) pipelineAllowance.TryRemove(kv.Key, out _);
            }
        }

        private static string Truncate(string value) =>
            value.Length <= MaxNameChars ? value : value.Substring(0, MaxNameChars);

        /// <summary>UI 스레드에서 1회/틱 호출. 매번 새 목록 대신 버퍼를 넘겨 재사용한다(학습 세션 2026-12-01: 전체 A/A/V 회귀 GC 보조 경로).</summary>
        public void FillSnapshot(List<KeyValuePair<(string Reporter, string Target), MeshLink>> buffer)
        {
            buffer.Clear();
            long now = Environment.TickCount64;
            foreach (var kv in links) {
                // Taking a snapshot also deletes expired links from the store, so it changes state
                // as well as reading it.
                if (unchecked(now - kv.Value.ReceivedAtTick) > TtlMs) {
                    // 보고가 끊긴 reporter 의 낡은 경로가 진단에 영구히 남지 않도록 스냅샷 시점에도 거른다
                    // (MemberLeft 처리 실패·장애 등 남은 경로 포함).
                    links.TryRemove(kv.Key, out _);
                    continue;
                }
                buffer.Add(kv);
            }
        }

        /// <summary>reporter -> target 쌍의 유효 항목(TTL 내). 단일 스레드(UI 틱) 전제.</summary>
        public bool TryGetLink(string reporter, string target, out MeshLink link)
        {
            if (links.TryGetValue((reporter, target), out link))
            {
                // An expired link is removed on lookup and reported as absent.
                if (unchecked(Environment.TickCount64 - link.ReceivedAtTick) <= TtlMs) return true;
                links.TryRemove((reporter, target), out _);
            }
            link = default;
            return false;
        }

        /// <summary>
        /// 수신 확인 체계 제4 입력. 보고자가 대상으로부터 들은 지 얼마나 됐는지(SilentMs = 마지막 수신 경과),
        /// receivedAtTick = 저장소(=이 프로세스) 도착 시각; 원격 수신 기준선은 SilentMs 로 원격 시계 표현으로 변환(1.4 §1.1).
        /// </summary>
        public bool TryGetWitness(string reporter, string target, out int silentMs, out long receivedAtTick)
        {
            if (TryGetLink(reporter, target, out var link))
            {
                silentMs = link.SilentMs;
                receivedAtTick = link.ReceivedAtTick;
                return true;
            }
            // When no link exists, silentMs is -1 and receivedAtTick is 0.
            silentMs = -1;
            receivedAtTick = 0;
            return false;
        }

        /// <summary>멤버 이탈 시 그 사용자가 보고자 또는 대상인 쌍과 파이프라인 몫을 지운다.</summary>
        public void RemoveMember(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName)) return;
            // The reporter's allowance is removed along with every link where the user is either
            // reporter or target.
            pipelineAllowance.TryRemove(userName, out _);
            foreach (var key in links.Keys)
            {
                if (string.Equals(key.Reporter, userName, StringComparison.Ordinal)
                    || string.Equals(key.Target, userName, StringComparison.Ordinal))
                {
                    links.TryRemove(key, out _);
                }
            }
        }

        /// <summary>룸/루프 연결 전환 시 전부 폐기. clear 직후 새 보고가 2.5초 내 없으면 감지 스케줄러의 0% 경고가 침묵해 자동 감지가 멈춰 있음을 놓친다.</summary>
        public void Clear()
        {
            links.Clear();
            pipelineAllowance.Clear();
        }

        private static readonly MessagePackSerializerOptions UntrustedOptions =
            MessagePackSerializerOptions.Standard.WithSecurity(
                MessagePackSecurity.UntrustedData.WithMaximumObjectGraphDepth(MaxNestingDepth));

        public readonly record struct MeshLink(
            string TargetUserId,
            int PingMs,
            int ProbeRttMs,
            int NetRttMs,
            int ForwardMs,
            int BackwardMs,
            int AgeMsAtReport,
            long ReceivedAtTick,
            int SilentMs = -1)
        {
            /// <summary>
            /// Age at report time is added to the local time since arrival. For example, arrival
            /// 1000 ms ago with AgeMsAtReport 200 gives 1200. A negative reported age counts as 0.
            /// </summary>
            public long MeasurementAgeMs(long nowTick) =>
                unchecked(nowTick - ReceivedAtTick + Math.Max(0, AgeMsAtReport));

            public double OneWayMs() => OneWayMs(out _);

            /// <summary>
            /// 한 방향 지연 추정(학습 세션 2026-10-09 RTT 검증): split → ProbeRttMs/2 → PingMs/2
            /// 우선순위로 편측/소스 측정 폴백. 보고된 경로가 하나도 없으면 basis=None, -1.
            /// 보고 epoch 동안 유도원이 바뀌면 값/표시가 계약 없이 요동한다(학습 세션 2026-12-15: DA 15737/14ms 시각 대실패와
            /// 같은 분모/같은 유도원 원칙). 본 유도원이 PingMs/2(서버 왕복) 경로는 파이프라인 몫으로 보강(EstimateOneWayMs).
            /// </summary>
            public double OneWayMs(out MeshOneWayBasis basis)
            {
                // Split needs both directions measured. For example, forward 12 and backward 18
                // give 15 ms.
                if (ForwardMs >= 0 && BackwardMs >= 0) {
                    basis = MeshOneWayBasis.Split;
                    return (ForwardMs + BackwardMs) / 2d;
                }
                if (ProbeRttMs >= 0) {
                    basis = MeshOneWayBasis.ProbeRttHalf;
                    return ProbeRttMs / 2d;
                }
                if (PingMs >= 0) {
                    basis = MeshOneWayBasis.PingHalf;
                    return PingMs / 2d;
                }
                basis = MeshOneWayBasis.None;
                return -1d;
            }
        }
    }

    /// <summary>룸 클라이언트 UDP 식별 비컨(`I,<version>,<memberIndex>,<nonceHex>[,<tag>]`).
    /// 보고/재전송 미규정 단일 합의 단발은 목격/우선순위가 아니다. 경로 유지는 §6.4 Liveness(수신 기대간격 창).
    /// 발신 주기는 두 장 게이트가 고른다(학습 세션 2026-04-03): 연결 준비 중(PeerAddr 없음)은 500ms 소유권 탐침,
    /// 소유자 확정 후는 100ms x3초 버스트 뒤 500ms 저주기 생존 신호 — 정원(종단 사람) 제한.
    /// 전파가 큰 경로의 ICE 10~30초 창 안에서 안착 우위가 더 이상 3초 벽에 묶이지 않도록 버스트 구간은 3배 조밀</summary>
    public readonly struct PeerIdentity
    {
        public const int Version = 1;
        public const char BeaconKind = 'I';

        public readonly int MemberIndex;
        public readonly ulong Nonce;

        public PeerIdentity(int memberIndex, ulong nonce)
        {
            // A negative member index is stored as 0, which Evaluate treats as unknown.
            MemberIndex = memberIndex < 0 ? 0 : memberIndex;
            Nonce = nonce;
        }

        public bool IsValid => Nonce != 0;

        /// <summary>무작위 논스 생성. 세션을 넘어 고유하게 충돌 시 판별이 조용해지는 위험은 64비트 난수로 배제한다.</summary>
        public static PeerIdentity CreateLocal(int memberIndex = 0)
        {
            Span<byte> bytes = stackalloc byte[sizeof(ulong)];
            ulong nonce;
            // Zero is redrawn because IsValid treats a zero nonce as no identity.
            do {
                System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
                nonce = BitConverter.ToUInt64(bytes);
            } while (nonce == 0);
            return new PeerIdentity(memberIndex, nonce);
        }

        public PeerIdentity WithMemberIndex(int memberIndex) => new(memberIndex, Nonce);

        /// <summary>식별 비컨(룸 클라이언트 UDP). 논스는 비밀이 아닌 런타임 식별자로, 근거리 도청 가능성이 있어 인증 태그와 해시 링크로 닫는다.</summary>
        public string ToBeacon() => $"{BeaconKind},{Version},{MemberIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)},{Nonce.ToString("x16", System.Globalization.CultureInfo.InvariantCulture)}";

        /// <summary>키가 있으면 다섯 번째 필드로 태그(`,<32hex>`) 부착. 구 클라이언트는 접두 4필드만 보므로 구형식으로 산다.</summary>
        public string ToBeacon(byte[]? peerKey) => (peerKey is { Length: > 0 } ? ToBeacon() + "," + BeaconTag(peerKey, MemberIndex, Nonce) : ToBeacon());

        /// <summary>태그 페이로드는 `MIDX|논스` 만. 버전 패딩에 메시지 종류 바인딩을 믿지 않도록 키별 도메인 바인딩(구현 계약의 키 도출/브로드캐스트 강제 규칙).</summary>
        public static string BeaconTag(byte[] peerKey, int memberIndex, ulong nonce) =>
            Convert.ToHexStringLower(System.Security.Cryptography.HMACSHA256.HashData(peerKey, System.Text.Encoding.ASCII.GetBytes("SyncueSong-BEACON-1|" + memberIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + nonce.ToString("x16", System.Globalization.CultureInfo.InvariantCulture))), 0, 16);

        public static bool VerifyBeaconTag(byte[]? peerKey, in PeerIdentity identity, string? tag)
        {
            // Only a 32-character tag is checked. The expected value is lowercase hex, so an
            // uppercase tag never matches. The comparison takes fixed time over the ASCII bytes.
            if (peerKey is not { Length: > 0 } || tag is not { Length: 32 }) return false;
            string expected = BeaconTag(peerKey, identity.MemberIndex, identity.Nonce);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(expected), System.Text.Encoding.ASCII.GetBytes(tag));
        }

        public static bool LooksLikeBeacon(ReadOnlySpan<byte> datagram)
            => datagram.Length >= 2 && datagram[0] == BeaconKind && datagram[1] == ',';

        public static bool TryParseBeacon(string? message, out PeerIdentity identity) => TryParseBeacon(message, out identity, out _);

        public static bool TryParseBeacon(string? message, out PeerIdentity identity, out string? tag)
        {
            identity = default;
            tag = null;
            // Length bounds are checked before Split so an oversized datagram is not split at all.
            if (message is null || message.Length is < 7 or > 128) return false;
            var parts = message.Split(',');
            if (parts.Length < 4 || parts[0].Length != 1 || parts[0][0] != BeaconKind) return false;
            // NumberStyles.None refuses signs, spaces and separators, so "-1" or "+1" fails.
            if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int version) || version < 1) return false;
            if (!int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int memberIndex)) return false;
            // At most 16 hex digits fit a ulong. A zero nonce is refused to match IsValid.
            if (parts[3].Length is < 1 or > 16 || !ulong.TryParse(parts[3], System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out ulong nonce) || nonce == 0) return false;
            identity = new PeerIdentity(memberIndex, nonce);
            // Any fields after the fifth are ignored, and an empty fifth field means untagged.
            if (parts.Length >= 5 && parts[4].Length > 0) tag = parts[4];
            return true;
        }
    }

    /// <summary>
    /// 피어별 논스 결속과 주소 판별. 주소가 변하지 않는 경로 변경(재정착)은 비컨 논스/직함 대조로, 주소가 변하는 변경(레거시 피어/R3–R5)은 소유권 비컨 도착을 승인 근거로 수렴한다.
    /// </summary>
    public static class PeerIdentityPolicy
    {
        /// <summary>논스 재학습(새 피어 주소) 최소 간격. 생존 비컨 교차 최대 간격과 공유(UdpIdentityProbe.BeaconKeepAliveMs) — 불일치 시 단방향 주소 변경에서 재학습 핑퐁.</summary>
        public const int MinLearnIntervalMs = 1000;
        public const int BeaconIntervalMs = 500;
        public const int BeaconBurstIntervalMs = 100;
        public const int BeaconBurstDurationMs = 3000;
        /// <summary>
        /// 비컨의 행위 규칙. knownNonce==0(아직 모름): 함부로 믿지 말 것 — 그런데 이 분기가 학습까지 막고 있었다(비컨 수신 0건 근본 원인, PT=4/PF=7 VPN QA).
        /// 발신처 일치만으로 첫 학습을 허용한다 — 수신은 주소로 애초에 좁혀졌으므로(learnEndpoint) 공격면은 추가되지 않는다.
        /// MemberIndex 는 이 논스에 결속된 값과 독해석할 때만 거른다.
        /// </summary>
        public static PeerIdentityVerdict Evaluate(ulong knownNonce, int knownMemberIndex, bool sourceMatched,
            in PeerIdentity identity, bool peerSigns = false, bool tagValid = false)
        {
            if (!identity.IsValid) return PeerIdentityVerdict.Invalid;
            if (sourceMatched) {
                // When the source matches, any differing nonce, including the first one seen when
                // knownNonce is 0, is bound without a tag check.
                return knownNonce != identity.Nonce
                    ? PeerIdentityVerdict.BindNonce
                    : PeerIdentityVerdict.Accept;
            }
            // 원격 주소가 다시 선정되면 발신처가 당사자가 아닐 수 있어 서명 룸의 비당사자 논스 비컨은 버린다(학습 세션 2026-03-23:
            // 데스크톱 192.168.1.10 비컨에서 논스 B 값 7건 기각 + 주소 재기록 앵무새). 서명 룸에서 학습은 태그 기반 탐색(UdpIdentityProbe)만.
            if (peerSigns && !tagValid) return PeerIdentityVerdict.Reject;
            // Off-source, an address is only learned for a nonce already bound from the matched
            // source.
            if (knownNonce == 0 || knownNonce != identity.Nonce) return PeerIdentityVerdict.Reject;
            // A member index of 0 on either side means unknown and is not compared.
            if (knownMemberIndex > 0 && identity.MemberIndex > 0 && knownMemberIndex != identity.MemberIndex)
                return PeerIdentityVerdict.Reject;
            return PeerIdentityVerdict.LearnAddress;
        }
    }

    /// <summary>피어별 UDP 식별 상태(단일 스레드 UI 측). 경로 엔드포인트는 MultiplexedSocket 소속.
    /// 주소 변경(네트워크 전환) 없는 계속 방문은 논스 재학습을 짧은 유예(MinLearnIntervalMs) 안에서 무시하고,
    /// 주소 변경 피어는 송신이 Observed 값으로 바뀌는 소유권 갱신으로 수렴한다. 과반 우선(회전)은 경로 입력으로 금지된다(§6.6,
    /// 학습 세션 2026-09-24: 고유 회전 41회 + rebind 35회 ≒ 득 35 = 실. 단일 노드 핑퐁으로 나이 지속 34~90초).
    /// Observed 기록은 프로세스별 시스템 슬롯(전역 훅의 preferredLocalPort, 학습 세션 2026-07-07: 재시작 705회)에 이어 가장 강한 학습 루프다 — 주소 변동 경로(VPN)의 낡은 값 잔존을 시간창으로 부분 확인했다(학습 세션 2026-10-08)</summary>
    public sealed class PeerIdentityState
    {
        public ulong Nonce { get; private set; }
        public int MemberIndexHint { get; set; }
        public bool HasObserved { get; private set; }
        public bool ObservedIsV4 { get; private set; }
        public uint ObservedV4 { get; private set; }
        public ulong ObservedV6Hi { get; private set; }
        public ulong ObservedV6Lo { get; private set; }
        public int ObservedPort { get; private set; }
        public long ObservedLearnedTick { get; private set; }
        public int LearnCount { get; private set; }
        public int RejectCount { get; private set; }

        /// <summary>관측 주소/포트가 학습 기록과 일치(송신 경로가 비컨 발신처와 같다). LAID 등록과 논스 묶음(학습 세션 2026-12-22: 저단에서 논스/MIDX 가 LAID 보다 늦게 도착)이 판단에 쓴다.</summary>
        public bool MatchesObserved(bool isV4, uint v4, ulong v6Hi, ulong v6Lo, int port)
            => HasObserved && ObservedPort == port && ObservedIsV4 == isV4
                && (isV4 ? ObservedV4 == v4 : (ObservedV6Hi == v6Hi && ObservedV6Lo == v6Lo));

        /// <summary>
        /// 서명 룸 판별(룸 클라이언트 UDP): 정당 비컨은 전부 태그가 붙어 태그 비컨을 받은 피어는 무인증 비컨(구 렌더러/다른 룸 잡음)을 버린다(학습 세션 2026-04-03).
        /// 한 번 설정되면 되돌리지 않음 — 무인증 경계는 세션 내내 유효
        /// </summary>
        public bool PeerSignsBeacons { get; private set; }

        /// <param name="tagValid">비컨 태그 검증 결과(시계 먼저, UdpIdentityProbe 계약). false 면 인증 실패 계열로 서명 플래그·경로 선정 판단에서 제외한다</param>
        public PeerIdentityVerdict OnBeacon(in PeerIdentity identity, bool sourceMatched, long nowTick,
            bool isV4, uint v4, ulong v6Hi, ulong v6Lo, int port, bool tagged = false, bool tagValid = false)
        {
            // Only a tagged beacon from the matched source sets the flag, and nothing clears it,
            // so unsigned off-source beacons stay rejected afterwards.
            if (sourceMatched && tagged) PeerSignsBeacons = true;
            var verdict = PeerIdentityPolicy.Evaluate(Nonce, MemberIndexHint, sourceMatched, identity, PeerSignsBeacons, tagValid);
            switch (verdict) {
                case PeerIdentityVerdict.BindNonce:
                    Nonce = identity.Nonce;
                    break;
                case PeerIdentityVerdict.LearnAddress:
                    // Within MinLearnIntervalMs of the last learn, a repeat beacon keeps the
                    // recorded address and returns Accept instead of LearnAddress.
                    if (HasObserved && nowTick - ObservedLearnedTick < PeerIdentityPolicy.MinLearnIntervalMs) {
                        // 유예 중 비컨은 episode 상태가 아니다 — 논스는 이미 일치하므로 Accept 로 해소한다.
                        // LearnAddress 반환은 RecordDecision 에 최초 학습으로 잡혀 207건 중 137건이 허수였고,
                        // 그 탓에 §6.9 게이트의 "주소 하나 확보된 episode" 가 실제 학습이 일어나지 않은 한 바퀴도 세었다.
                        return PeerIdentityVerdict.Accept;
                    }
                    HasObserved = true;
                    ObservedIsV4 = isV4;
                    // The unused address family is zeroed so MatchesObserved never compares stale
                    // bytes.
                    ObservedV4 = isV4 ? v4 : 0u;
                    ObservedV6Hi = isV4 ? 0ul : v6Hi;
                    ObservedV6Lo = isV4 ? 0ul : v6Lo;
                    ObservedPort = port;
                    ObservedLearnedTick = nowTick;
                    LearnCount++;
                    break;
                case PeerIdentityVerdict.Reject:
                    RejectCount++;
                    break;
            }
            return verdict;
        }

        /// <summary>
        /// 벌크 소스 주소 스윕이 비컨 IP 에 대응하는 포트를 집은 경우(UdpIdentityProbe). 논스를 확보하고 Observed 를 정정한다.
        /// 관측 시각은 갱신하지 않아 정상 학습의 재학습 유예를 죽이지 않는다(다른 집 공유기의 같은 사설 IP 오탈 리스크는 순환으로 자동 정정된다)
        /// </summary>
        public void AdoptFromSweep(in PeerIdentity identity, long nowTick, uint v4, int port)
        {
            // This path is IPv4 only and binds the nonce without going through Evaluate.
            Nonce = identity.Nonce;
            HasObserved = true;
            ObservedIsV4 = true;
            ObservedV4 = v4;
            ObservedV6Hi = 0;
            ObservedV6Lo = 0;
            ObservedPort = port;
            // The learn tick is set here, so the MinLearnIntervalMs grace restarts from this
            // adoption.
            ObservedLearnedTick = nowTick;
            LearnCount++;
        }

        /// <summary>
        /// Only the address is cleared. Nonce, ObservedIsV4 and ObservedLearnedTick keep their
        /// values, and HasObserved=false makes MatchesObserved fail.
        /// </summary>
        public void ClearObserved()
        {
            HasObserved = false;
            ObservedV4 = 0;
            ObservedV6Hi = 0;
            ObservedV6Lo = 0;
            ObservedPort = 0;
        }
    }

    /// <summary>경로 생존 창(§6.4 Liveness). 평균 도착 간격에 배수를 곱해 창을 잡되,
    /// 오디오처럼 촘촘한 흐름은 짧은 상한 안에서, 드문 흐름은 더 넓은 범위 안에서 정한다.</summary>
    public static class PeerRouteLiveness
    {
        public const int MinAliveMs = 300;
        public const int AudioAliveCapMs = 500;
        public const int MaxAliveMs = 5000;
        public const double AudioCadenceMultiplier = 12d;
        public const double SparseCadenceMultiplier = 3d;
        public const long MaxIntervalSampleMs = 2000L;

        /// <summary>평균 간격이 아직 없으면(0 이하/비정상) 최대 창을 쓴다.</summary>
        public static int AliveWindowMs(double avgIntervalMs)
        {
            if (!double.IsFinite(avgIntervalMs) || avgIntervalMs <= 0d) return MaxAliveMs;
            // A dense stream uses 12 times its interval, with a floor of 300. For example, 20 ms
            // gives 240 and then 300, and 40 ms gives 480.
            double audioWindow = avgIntervalMs * AudioCadenceMultiplier;
            if (audioWindow <= AudioAliveCapMs)
                return (int)Math.Max(MinAliveMs, Math.Ceiling(audioWindow));
            // Past the audio cap, 3 times the interval is clamped to 500..5000. For example, 50 ms
            // gives 150 and then 500, and 1000 ms gives 3000.
            return (int)Math.Clamp(Math.Ceiling(avgIntervalMs * SparseCadenceMultiplier), AudioAliveCapMs, MaxAliveMs);
        }

        /// <summary>지수 평활(1/16) 간격 갱신. 음수이거나 너무 긴 샘플은 무시한다.</summary>
        public static double UpdateInterval(double avgIntervalMs, long deltaMs)
        {
            // Gaps over 2000 ms, such as a pause, are dropped so they do not inflate the average.
            if (deltaMs < 0 || deltaMs > MaxIntervalSampleMs) return avgIntervalMs;
            // The first valid sample seeds the average, and a 0 ms gap seeds 0.5 so the average
            // becomes positive.
            if (!(avgIntervalMs > 0d)) return Math.Max((double)deltaMs, 0.5);
            // For example, an average of 20 and a sample of 36 give 20 + 16/16 = 21.
            return avgIntervalMs + (deltaMs - avgIntervalMs) / 16d;
        }

        /// <summary>도착 기록. 간격 집계 대상이 아닌 패킷은 평균을 건드리지 않고, 첫 도착은 기준 시각만 남긴다.</summary>
        public static double NoteArrival(double avgIntervalMs, ref long lastCadenceTick, long nowTick, bool countsForCadence)
        {
            if (!countsForCadence) return avgIntervalMs;
            long previous = lastCadenceTick;
            lastCadenceTick = nowTick;
            // Tick 0 marks "no previous arrival", so the first arrival only sets the baseline.
            if (previous == 0) return avgIntervalMs;
            return UpdateInterval(avgIntervalMs, nowTick - previous);
        }
    }

    /// <summary>멀티캐스트 경로(receiveOnly+8211 그룹, 송신 goone 우회)의 생존 판정.
    /// 멀티캐스트 구간(정상 기대 간격 창)의 헬스 FLW(데크레벨 리듀서, learning-log 2026-01-02):
    /// rxLossPct 는 ts-range 기반이라 낡은 패킷만 도착하는 순간 음수/잡음이 나오고 PPW 는 15회 행 리셋에 0 으로 새므로,
    /// 같은 긴급도의 rx2 흐름 공백(ForwardStallDetector 연속 2회 0)을 멀티캐스트 관측원으로 둔다</summary>
    public struct ForwardStallDetector
    {
        /// <summary>연속 0 흐름 샘플 임계 — VPN 경로 기대간격 창과 VPN OFF(멀티캐스트 경로 창) 기본 헬스 구간(HealthConfigurationParity) 둘 다 2초 단위라 4초에 해당</summary>
        public const int StallSamples = 2;
        private long lastRx;
        private int zeroRuns;
        private bool sawFlow;
        private bool hasLast;

        /// <summary>
        /// Zero samples before any flow never count as a stall.
        /// </summary>
        public bool IsStalled => sawFlow && zeroRuns >= StallSamples;

        /// <param name="rxPacketsTotal">누적 수신 패킷 수. 이전 값보다 작으면 카운터 리셋으로 보고 상태를 초기화한다</param>
        public bool Feed(long rxPacketsTotal)
        {
            // The first sample only records the baseline, so a stall needs at least StallSamples +
            // 1 feeds.
            if (!hasLast) { hasLast = true; lastRx = rxPacketsTotal; return false; }
            long delta = rxPacketsTotal - lastRx;
            lastRx = rxPacketsTotal;
            // A counter that went backwards resets the state, so flow must be seen again before a
            // stall can fire.
            if (delta < 0) { zeroRuns = 0; sawFlow = false; return false; } // 카운터 리셋
            if (delta > 0) { sawFlow = true; zeroRuns = 0; return false; }
            zeroRuns++;
            // This fires once per stall. Clearing sawFlow means further zero samples do not fire
            // again, and IsStalled reads false right after it fires.
            if (sawFlow && zeroRuns == StallSamples) { sawFlow = false; return true; }
            return false;
        }
    }
}
