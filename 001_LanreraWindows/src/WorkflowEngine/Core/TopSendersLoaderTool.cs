using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.Data;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Core
{
	/// <summary>
	/// 상위 발신자 조회 + 프롬프트 포매팅 도구.
	/// </summary>
	public static class TopSendersLoaderTool
	{
		/// <summary>이름 없는 발신자의 폴백 표기.</summary>
		private const string NoNameFallback = "(no name)";

		/// <summary>결과가 없을 때의 빈 표기.</summary>
		private const string EmptyFallback = "(none)";

		/// <summary>
		/// 연락처를 PeriodType="all" 메트릭의 ReceivedCount(inbound) 합계 내림차순으로 정렬한 쿼리.
		/// <para>
		/// N 제한(Take)과 추가 필터는 호출 측에서 적용한다.
		/// </para>
		/// </summary>
		/// <param name="source">조회 대상 IQueryable(호출 측이 AsNoTracking·추가 필터 결정).</param>
		public static IQueryable<NetworkContactEntity> TopSendersQuery(IQueryable<NetworkContactEntity> source)
		{
			// Sorting by the summed inbound count happens in the query; contacts with no "all"
			// metrics order as zero or lowest depending on how the provider sums an empty set.
			return source
				.OrderByDescending(c => c.Metrics
					.Where(m => m.PeriodType == "all")
					.Select(m => m.ReceivedCount)
					.Sum());
		}

		/// <summary>
		/// 상위 발신자 행 포매팅 — "{순번}. {표시 이름} &lt;{이메일}&gt; — received {수신수} emails" 행 목록.
		/// 이름이 null 인 연락처는 "(no name)", 빈 목록이면 "(none)".
		/// </summary>
		public static string FormatTopSenders(IReadOnlyList<TopSenderRow> rows)
		{
			// Numbering starts at 1; rows are joined with "\n" and no trailing newline.
			if (rows == null || rows.Count == 0) return EmptyFallback;

			var lines = new List<string>(rows.Count);
			for (int i = 0; i < rows.Count; i++)
			{
				TopSenderRow r = rows[i];
				// Only a null name is replaced; an empty name prints as is.
				string name = r.Name ?? NoNameFallback;
				lines.Add($"{i + 1}. {name} <{r.Email}> — received {r.InboundCount} emails");
			}
			return string.Join("\n", lines);
		}

		/// <summary>
		/// 주어진 컨텍스트의 모든 연락처를 수신수 합계 순으로 조회해 행(이름·이메일·수신수)으로 반환한다.
		/// <para>
		/// 조회 실패 시(취소 제외) 경고를 남기고 null 을 반환한다.
		/// </para>
		/// </summary>
		/// <param name="ctx">조회할 EmailDbContext(호출부 소유).</param>
		public static async Task<IReadOnlyList<TopSenderRow>> FetchAllRowsAsync(EmailDbContext ctx, CancellationToken ct = default)
		{
			try
			{
				var projected = TopSendersQuery(ctx.NetworkContacts.AsNoTracking());

				var rows = await projected
					.Select(c => new
					{
						c.DisplayName,
						c.PrimaryEmail,
						Inbound = c.Metrics
							.Where(m => m.PeriodType == "all")
							.Select(m => m.ReceivedCount)
							.Sum()
					})
					.ToListAsync(ct)
					.ConfigureAwait(false);

				return rows
					.Select(r => new TopSenderRow(r.DisplayName, r.PrimaryEmail, r.Inbound))
					.ToList();
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				Log.Warning(
					"[TopSendersLoaderTool] 계정 연락처 조회 실패 — 그 계정은 건너뜀 code={Code}",
					ex.GetType().Name);
				// Null rather than an empty list lets callers tell a failed account from one with
				// no contacts.
				return null;
			}
		}

		/// <summary>
		/// 계정별 상위 발신자 목록을 합쳐 상위 limit 개의 행으로 반환한다 — 같은 이메일(대소문자 무시)은
		/// 수신수를 합산하고, 이름은 먼저 나온 null 아닌 값을 쓴다. 정렬은 수신수 내림 → 삽입 순.
		/// </summary>
		public static IReadOnlyList<TopSenderRow> MergeAccounts(IEnumerable<IReadOnlyList<TopSenderRow>> parts, int limit)
		{
			// A zero or negative limit returns an empty list before any part is enumerated.
			if (limit <= 0) return System.Array.Empty<TopSenderRow>();

			var order = new List<string>();
			var merged = new Dictionary<string, (string Name, string Email, int Inbound)>(System.StringComparer.OrdinalIgnoreCase);

			foreach (var part in parts)
			{
				foreach (var r in part)
				{
					if (merged.TryGetValue(r.Email, out var existing))
					{
						// The first non-null name wins; counts add, e.g. 5 from one account plus 3
						// from another gives 8.
						merged[r.Email] = (existing.Name ?? r.Name, existing.Email, existing.Inbound + r.InboundCount);
					}
					else
					{
						merged[r.Email] = (r.Name, r.Email, r.InboundCount);
						order.Add(r.Email);
					}
				}
			}

			// OrderByDescending is a stable sort, so ties keep first-insertion order across parts.
			return order
				.Select(e => merged[e])
				.OrderByDescending(r => r.Inbound)
				.Take(limit)
				.Select(r => new TopSenderRow(r.Name, r.Email, r.Inbound))
				.ToList();
		}

		/// <summary>
		/// 상위 limit 명의 발신자를 조회해 <see cref="FormatTopSenders"/> 형식의 문자열로 반환한다.
		/// 컨텍스트가 없거나 limit 가 0 이하이면, 또는 조회에 실패하면 "(none)".
		/// </summary>
		public static async Task<string> FetchTopSendersAsync(EmailDbContext ctx, int limit, CancellationToken ct = default)
		{
			if (ctx == null || limit <= 0) return EmptyFallback;
			try
			{
				// Take applies after the ordering, so the database returns only the top rows.
				var projected = TopSendersQuery(ctx.NetworkContacts.AsNoTracking()).Take(limit);

				var rowsRaw = await projected
					.Select(c => new
					{
						c.DisplayName,
						c.PrimaryEmail,
						Inbound = c.Metrics
							.Where(m => m.PeriodType == "all")
							.Select(m => m.ReceivedCount)
							.Sum()
					})
					.ToListAsync(ct)
					.ConfigureAwait(false);

				var rows = rowsRaw
					.Select(r => new TopSenderRow(r.DisplayName, r.PrimaryEmail, r.Inbound))
					.ToList();

				return FormatTopSenders(rows);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "[TopSendersLoaderTool] 상위 발신자 조회 실패 — limit={Limit}", limit);
				return EmptyFallback;
			}
		}
	}
}
