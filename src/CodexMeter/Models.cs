/*
 * Plain data holders for token counts, rate-limit windows, per-event and per-session usage, and
 * the aggregates built from them. TokenUsage is the shared counter type: totals grow through Add,
 * and Clone gives an independent copy. UsageSnapshot groups the overall and today totals, limit
 * windows and per-agent, session, day, model and project lists in one object.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    internal sealed class TokenUsage
    {
        public long Input;
        public long CachedInput;
        public long Output;
        public long Reasoning;
        public long Total;

        /// <summary>
        /// Sums the five counters field by field into this instance, so a running total can be
        /// built from many increments.
        /// </summary>
        public void Add(TokenUsage other)
        {
            // A null argument adds nothing and leaves the counters unchanged.
            if (other == null) return;
            Input += other.Input;
            CachedInput += other.CachedInput;
            Output += other.Output;
            Reasoning += other.Reasoning;
            Total += other.Total;
        }

        /// <summary>
        /// Returns a new instance with the same five values, so later Add calls on one do not
        /// change the other; a clone of Input 100 given Add of Input 50 reads 150 while the source
        /// stays 100.
        /// </summary>
        public TokenUsage Clone()
        {
            return new TokenUsage
            {
                Input = Input,
                CachedInput = CachedInput,
                Output = Output,
                Reasoning = Reasoning,
                Total = Total
            };
        }
    }

    internal sealed class RateWindow
    {
        public double UsedPercent;
        public bool HasOfficialPercent;
        public int WindowMinutes;
        /// <summary>
        /// Nullable, so a window can have no reset time at all.
        /// </summary>
        public DateTime? ResetsAt;
        public DateTime ObservedAt;
        public string LimitId;
        public string LimitName;
        public string ResetDisplayText;
        public string DataSource;
        public string SourceLabel;
        public long WindowTokenUsage;
        /// <summary>
        /// Nullable, so an absent estimate is distinct from zero remaining.
        /// </summary>
        public long? EstimatedRemainingTokens;
    }

    internal sealed class UsageEvent
    {
        public DateTime Timestamp;
        public TokenUsage Increment;
        public string ModelName;
    }

    internal sealed class ModelUsage
    {
        public string ModelName;
        /// <summary>
        /// Usage starts as an empty counter rather than null, so callers can call Add on it
        /// straight away.
        /// </summary>
        public TokenUsage Usage = new TokenUsage();
        public int EventCount;
    }

    internal sealed class SessionUsage
    {
        public string Id;
        public string SourcePath;
        public string ProjectName;
        public string ModelName;
        /// <summary>
        /// Defaults to "Codex" unless a caller assigns another agent.
        /// </summary>
        public string AgentName = "Codex";
        public DateTime StartedAt;
        public DateTime UpdatedAt;
        /// <summary>
        /// Starts as an empty counter, like the other aggregate fields, so accumulation needs no
        /// null check.
        /// </summary>
        public TokenUsage Total = new TokenUsage();
        public RateWindow PrimaryLimit;
        public RateWindow SecondaryLimit;
        public List<UsageEvent> Events = new List<UsageEvent>();
    }

    internal sealed class DailyUsage
    {
        public DateTime Day;
        public TokenUsage Usage = new TokenUsage();
    }

    internal sealed class ProjectUsage
    {
        public string Name;
        public TokenUsage Usage = new TokenUsage();
    }

    internal sealed class AgentUsage
    {
        public string Agent;
        public string DisplayName;
        public TokenUsage Total = new TokenUsage();
        public TokenUsage Today = new TokenUsage();
        public int SessionCount;
        public DateTime? LastUpdatedAt;
    }

    internal sealed class UsageSnapshot
    {
        /// <summary>
        /// Defaults to "2" for every new snapshot.
        /// </summary>
        public string SchemaVersion = "2";
        public DateTime GeneratedAt;
        public RateWindow PrimaryLimit;
        public RateWindow SecondaryLimit;
        /// <summary>
        /// Nullable, so a snapshot can carry no observation time for its limits.
        /// </summary>
        public DateTime? LimitObservedAt;
        public TokenUsage Total = new TokenUsage();
        public TokenUsage Today = new TokenUsage();
        public List<AgentUsage> Agents = new List<AgentUsage>();
        public List<SessionUsage> Sessions = new List<SessionUsage>();
        public List<DailyUsage> Daily = new List<DailyUsage>();
        public List<ModelUsage> Models = new List<ModelUsage>();
        public List<ProjectUsage> Projects = new List<ProjectUsage>();
        public List<ProjectUsage> TodayProjects = new List<ProjectUsage>();
        public int FilesRead;
        public int FilesCached;
    }
}
