/*
 * Builds the dashboard page of the main window from the usage snapshot in _data, and turns token
 * counts into dollar and yuan estimates. Dashboard stacks metric cards, a reading guide, the cost
 * card, the agent, today and folder rankings and the recent sessions into one scrolling page. The
 * integer range 0 = today, 1 = last 7 days, 2 = this month and anything else = all history is
 * shared by CostUsage, ProjectUsageByRange, CostRangeTitle and CostRangeNote. EstimateUsd is the
 * single pricing path, and every yuan figure is that dollar value times UsdToCny.
 * ProjectReportText formats a ranked project list as CSV or as a plain-text summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace CodexMeter {
internal sealed partial class MainWindow : Window {
 /// <summary>
 /// Renders one ranked project row with its token total, its cost, an input/cache/output breakdown
 /// and a bar scaled against maximum. Ranks 1 to 3 get the primary colour. Math.Max(1,maximum)
 /// keeps the bar's Maximum positive when every total is zero.
 /// </summary>
 UIElement ProjectCostRow(ProjectUsage item,int rank,long maximum){
  double usd=EstimateUsd(item.Usage); Border border=new Border{BorderBrush=Line,BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(0,13,0,0),Margin=new Thickness(0,13,0,0)}; StackPanel panel=new StackPanel();
  Grid g=new Grid(); g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(40)}); g.ColumnDefinitions.Add(new ColumnDefinition()); g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)}); g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(170)});
  g.Children.Add(new TextBlock{Text=rank.ToString(),Foreground=rank<=3?Primary:Muted,FontWeight=FontWeights.Bold});
  TextBlock name=new TextBlock{Text=ProjectNameFormatter.Display(item.Name),FontWeight=FontWeights.SemiBold,ToolTip="原始文件夹："+item.Name,TextWrapping=TextWrapping.Wrap}; Grid.SetColumn(name,1); g.Children.Add(name);
  TextBlock tokens=new TextBlock{Text=Number(item.Usage.Total)+" Token",FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Right}; Grid.SetColumn(tokens,2); g.Children.Add(tokens);
  // Dollars are formatted with the invariant culture and yuan with zh-CN, so the two amounts keep
  // fixed separators whatever the machine locale is.
  TextBlock cost=new TextBlock{Text="$"+usd.ToString("N2",CultureInfo.InvariantCulture)+" / ¥"+(usd*UsdToCny).ToString("N2",CultureInfo.GetCultureInfo("zh-CN")),FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Right}; Grid.SetColumn(cost,3); g.Children.Add(cost);
  panel.Children.Add(g); panel.Children.Add(new TextBlock{Text="输入 "+Number(item.Usage.Input)+" · 缓存 "+Number(item.Usage.CachedInput)+" · 输出 "+Number(item.Usage.Output),Foreground=Muted,FontSize=11,Margin=new Thickness(40,5,0,6)}); panel.Children.Add(new ProgressBar{Minimum=0,Maximum=Math.Max(1,maximum),Value=item.Usage.Total,Height=7,Foreground=Primary,Background=Paint("#ECEBF1"),BorderThickness=new Thickness(0)}); border.Child=panel; return border;
 }
 /// <summary>
 /// Ranges 0 and 3 return the stored today and all-time project lists with cloned usage, in their
 /// stored order, so callers never modify _data. Ranges 1 and 2 are rebuilt event by event from the
 /// sessions.
 /// </summary>
 List<ProjectUsage> ProjectUsageByRange(int range){
  if(_data==null)return new List<ProjectUsage>();
  if(range==3)return _data.Projects.Select(item=>new ProjectUsage{Name=item.Name,Usage=item.Usage.Clone()}).ToList();
  if(range==0)return _data.TodayProjects.Select(item=>new ProjectUsage{Name=item.Name,Usage=item.Usage.Clone()}).ToList();
  // The window is inclusive on both ends. Range 1 runs from six days ago through today, seven days
  // in all. Any other value that reaches this line counts from the 1st of the current month.
  DateTime start=range==1?DateTime.Today.AddDays(-6):new DateTime(DateTime.Today.Year,DateTime.Today.Month,1),end=DateTime.Today;
  // Folder names are merged case-insensitively under the current culture, so "App" and "app" add
  // into one entry.
  Dictionary<string,TokenUsage> map=new Dictionary<string,TokenUsage>(StringComparer.CurrentCultureIgnoreCase);
  foreach(SessionUsage item in _data.Sessions){
   // Sessions with no event list are skipped. All sessions with a blank project name share one
   // placeholder bucket.
   if(item.Events==null)continue; string name=string.IsNullOrWhiteSpace(item.ProjectName)?"未命名项目":item.ProjectName;
   foreach(UsageEvent ev in item.Events){
    // Only the calendar date of each timestamp is compared, so events from any time of day on the
    // end date are included. A bucket is created the first time its name appears.
    DateTime day=ev.Timestamp.Date; if(day<start.Date||day>end.Date)continue; TokenUsage usage; if(!map.TryGetValue(name,out usage)){usage=new TokenUsage();map[name]=usage;} usage.Add(ev.Increment);
   }
  }
  // Projects whose total is zero are dropped, and the rest are ordered from the largest total
  // down.
  return map.Where(item=>item.Value.Total>0).OrderByDescending(item=>item.Value.Total).Select(item=>new ProjectUsage{Name=item.Key,Usage=item.Value}).ToList();
 }
 static TokenUsage SumProjectUsage(List<ProjectUsage> items){
  // A null list gives an empty usage instead of throwing.
  TokenUsage total=new TokenUsage(); if(items==null)return total; foreach(ProjectUsage item in items)total.Add(item.Usage); return total;
 }
 /// <summary>
 /// In CSV mode every item is written, ranked in the order given. In text mode a header with the
 /// overall total and cost is followed by at most the first ten items.
 /// </summary>
 string ProjectReportText(List<ProjectUsage> items,int range,bool csv){
  TokenUsage total=SumProjectUsage(items); double usd=EstimateUsd(total);
  if(csv){
   var lines=new List<string>(); lines.Add("排名,项目,Token,输入,缓存输入,输出,美元估算,人民币估算"); int rank=1;
   // Only the project name is quoted through CsvCell. The numeric cells use the invariant culture
   // and "0.00", so the decimal point can never be a comma that would split a cell.
   foreach(ProjectUsage item in items){double v=EstimateUsd(item.Usage);lines.Add(rank+","+CsvCell(ProjectNameFormatter.Display(item.Name))+","+item.Usage.Total+","+item.Usage.Input+","+item.Usage.CachedInput+","+item.Usage.Output+","+v.ToString("0.00",CultureInfo.InvariantCulture)+","+(v*UsdToCny).ToString("0.00",CultureInfo.InvariantCulture));rank++;}
   return string.Join(Environment.NewLine,lines.ToArray());
  }
  StringBuilder sb=new StringBuilder(); sb.AppendLine("Token用量助手 · "+CostRangeTitle(range)+"项目成本报表"); sb.AppendLine("总消耗："+Number(total.Total)+" Token"); sb.AppendLine("API 等价价值：$"+usd.ToString("N2",CultureInfo.InvariantCulture)+" / ¥"+(usd*UsdToCny).ToString("N2",CultureInfo.GetCultureInfo("zh-CN"))); sb.AppendLine("说明：按 GPT-5.5 标准 API 单价估算，不代表实际账单。"); sb.AppendLine(); int listRank=1;
  foreach(ProjectUsage item in items.Take(10)){double v=EstimateUsd(item.Usage);sb.AppendLine(listRank+". "+ProjectNameFormatter.Display(item.Name)+"："+Number(item.Usage.Total)+" Token，$"+v.ToString("N2",CultureInfo.InvariantCulture)+" / ¥"+(v*UsdToCny).ToString("N2",CultureInfo.GetCultureInfo("zh-CN")));listRank++;}
  // The placeholder line is appended after the (empty) loop, so an empty list still produces the
  // header lines.
  if(items.Count==0)sb.AppendLine("暂无项目数据。"); return sb.ToString();
 }
 /// <summary>
 /// Wraps the value in quotes and doubles every inner quote. For example, ab"c becomes "ab""c", and
 /// null becomes "".
 /// </summary>
 static string CsvCell(string value){if(value==null)value=""; return "\""+value.Replace("\"","\"\"")+"\"";}
 /// <summary>
 /// Reads _data.Today, _data.Total, _data.Sessions and the lists used by the section builders
 /// directly. Unlike CostUsage, it has no null guard, so it needs loaded data.
 /// </summary>
 UIElement Dashboard(){
  // The cast relies on Page returning a ScrollViewer whose content is a StackPanel.
  ScrollViewer scroll=Page(); StackPanel p=(StackPanel)scroll.Content;
  p.Children.Add(Header("用量概览","掌握每一次 AI Agent 消耗",true));
  Grid g=new Grid{Margin=new Thickness(0,22,0,0)}; for(int i=0;i<4;i++)g.ColumnDefinitions.Add(new ColumnDefinition());
  // The four cards fill columns 0 to 3. The cached-input card is a subset of the cumulative input
  // card, not an extra amount.
  Add(g,Metric("今日总消耗",_data.Today.Total,"ϟ","#6D5CE7","#EEEAFE"),0); Add(g,Metric("累计输入（含缓存）",_data.Total.Input,"↘","#3285F6","#E8F2FF"),1); Add(g,Metric("累计输出",_data.Total.Output,"↗","#19A87A","#E5F7F1"),2); Add(g,Metric("其中缓存输入",_data.Total.CachedInput,"↻","#E98A28","#FFF2E3"),3); p.Children.Add(g);
  p.Children.Add(UsageGuide()); p.Children.Add(CostEstimate());
  p.Children.Add(AlertsPanel()); Border agent=Card(new Thickness(0,18,0,0));agent.Padding=new Thickness(20); agent.Child=Agents(); p.Children.Add(agent);
  Border daily=Card(new Thickness(0,18,0,0));daily.Padding=new Thickness(20);daily.Child=TodayProjects();p.Children.Add(daily);
  Grid mid=new Grid{Margin=new Thickness(0,18,0,0)}; mid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(3,GridUnitType.Star)}); mid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});
  Border left=Card(new Thickness(0,0,9,0)); left.Padding=new Thickness(20); left.Child=Projects(); mid.Children.Add(left);
  Border right=Card(new Thickness(9,0,0,0)); right.Padding=new Thickness(20); right.Child=Limits(); Grid.SetColumn(right,1); mid.Children.Add(right); p.Children.Add(mid);
  // Shows the first five sessions in their stored order.
  Border recent=Card(new Thickness(0,18,0,0)); recent.Padding=new Thickness(20); StackPanel s=new StackPanel(); s.Children.Add(SectionTitle("最近的 Agent 会话")); s.Children.Add(Hint("每一行代表一次独立对话，同一文件夹可以有多次对话。")); foreach(SessionUsage item in _data.Sessions.Take(5))s.Children.Add(SessionRow(item)); if(_data.Sessions.Count==0)s.Children.Add(Empty("未发现 Codex Token 统计")); recent.Child=s; p.Children.Add(recent);
  return scroll;
 }
 UIElement UsageGuide(){
  // Cached input is not added here, because it is already counted inside Input, the same
  // assumption EstimateUsd makes.
  long total=_data.Total.Input+_data.Total.Output;
  Border b=new Border{Background=PrimarySoft,CornerRadius=new CornerRadius(14),Margin=new Thickness(0,14,0,0),Padding=new Thickness(16,12,16,12)};
  b.Child=new TextBlock{Text="怎么看：平时说的 Token 消耗 = 输入 + 输出。今天看“今日总消耗”；当前历史累计总消耗为 "+Number(total)+" Token。缓存输入已经包含在累计输入中，不要再次相加。",Foreground=Paint("#4E3FC0"),FontSize=12,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap}; return b;
 }
 UIElement CostEstimate(){
  // Ordinary input is clamped at zero so inconsistent counts cannot show a negative figure.
  TokenUsage usage=CostUsage(_costRange); double usd=EstimateUsd(usage); long ordinaryInput=Math.Max(0,usage.Input-usage.CachedInput); string scope=CostRangeTitle(_costRange)+" API 等价价值";
  Border b=Card(new Thickness(0,18,0,0)); b.Padding=new Thickness(20,18,20,18);
  Grid g=new Grid(); g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.45,GridUnitType.Star)}); g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  StackPanel left=new StackPanel(); left.Children.Add(SectionTitle(scope)); left.Children.Add(Hint("按 GPT-5.5 标准 API 单价估算，不是 Codex 或 ChatGPT 的实际扣费。"));
  StackPanel tabs=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,6)}; tabs.Children.Add(CostTabButton("今日",0)); tabs.Children.Add(CostTabButton("近7天",1)); tabs.Children.Add(CostTabButton("本月",2)); tabs.Children.Add(CostTabButton("历史累计",3)); left.Children.Add(tabs);
  // These per-million prices are literal text and do not read the price constants EstimateUsd
  // uses, so a price change must be made in both places.
  left.Children.Add(Hint(CostRangeNote(_costRange))); left.Children.Add(Hint("普通输入 "+Number(ordinaryInput)+" × $5/百万 · 缓存输入 "+Number(usage.CachedInput)+" × $0.50/百万 · 输出 "+Number(usage.Output)+" × $30/百万")); g.Children.Add(left);
  UIElement dollar=PriceValue("美元","$"+usd.ToString("N2",CultureInfo.InvariantCulture),CostRangeTitle(_costRange)+"估算"); Grid.SetColumn(dollar,1); g.Children.Add(dollar);
  UIElement cny=PriceValue("人民币","¥"+(usd*UsdToCny).ToString("N2",CultureInfo.GetCultureInfo("zh-CN")),"按 1 USD ≈ ¥"+UsdToCny.ToString("0.0000")); Grid.SetColumn(cny,2); g.Children.Add(cny);
  b.Child=g; return b;
 }
 /// <summary>
 /// Highlights the button matching _costRange. On click it stores the range and calls
 /// Render(false); CostEstimate reads _costRange when the page is built.
 /// </summary>
 Button CostTabButton(string label,int range){Button b=SmallActionButton(label,_costRange==range);b.Margin=new Thickness(0,0,8,0);b.Padding=new Thickness(12,6,12,6);b.Click+=delegate{_costRange=range;Render(false);};return b;}
 TokenUsage CostUsage(int range){
  if(_data==null)return new TokenUsage();
  // Today and history come from the precomputed totals. Last 7 days and this month are summed from
  // the daily records, not from session events as ProjectUsageByRange does.
  if(range==0)return _data.Today.Clone(); if(range==1)return SumDaily(DateTime.Today.AddDays(-6),DateTime.Today); if(range==2)return SumDaily(new DateTime(DateTime.Today.Year,DateTime.Today.Month,1),DateTime.Today); return _data.Total.Clone();
 }
 /// <summary>
 /// Both bounds are inclusive and compared by date only. Missing data or a missing daily list gives
 /// zero.
 /// </summary>
 TokenUsage SumDaily(DateTime start,DateTime end){TokenUsage total=new TokenUsage(); if(_data==null||_data.Daily==null)return total; foreach(DailyUsage item in _data.Daily){DateTime day=item.Day.Date; if(day>=start.Date&&day<=end.Date)total.Add(item.Usage);} return total;}
 /// <summary>
 /// Returns the Monday of the week containing value. Sunday (0) gives (0+6)%7 = 6, so it steps back
 /// six days; Wednesday (3) gives 2.
 /// </summary>
 static DateTime StartOfWeek(DateTime value){int offset=((int)value.DayOfWeek+6)%7; return value.Date.AddDays(-offset);}
 static string CostRangeTitle(int range){if(range==0)return "今日";if(range==1)return "近7天";if(range==2)return "本月";return "历史累计";}
 /// <summary>
 /// The 7-day window can start in the previous month, which is why its total can be larger than
 /// this month's.
 /// </summary>
 static string CostRangeNote(int range){if(range==0)return "统计今天 00:00 至当前读取时间的 Token 价值。";if(range==1)return "统计最近 7 天（今天 + 前 6 天）的 Token 价值，可能跨月，所以可能大于本月。";if(range==2)return "统计本月 1 日至当前读取时间的 Token 价值。";return "统计当前本机已读取到的全部历史 Token 价值。";}
 static UIElement PriceValue(string label,string value,string hint){
  StackPanel p=new StackPanel{Margin=new Thickness(28,0,0,0),VerticalAlignment=VerticalAlignment.Center}; p.Children.Add(new TextBlock{Text=label,Foreground=Muted,FontSize=12}); p.Children.Add(new TextBlock{Text=value,FontSize=24,FontWeight=FontWeights.Bold,Margin=new Thickness(0,2,0,0)}); p.Children.Add(new TextBlock{Text=hint,Foreground=Muted,FontSize=10,Margin=new Thickness(0,2,0,0)}); return p;
 }
 /// <summary>
 /// Cached input is clamped to between 0 and Input, and the rest of Input is priced as ordinary
 /// input. For example, Input 2,000,000, cached 500,000 and output 100,000 at the prices in the
 /// hint ($5, $0.50 and $30) give 7.50 + 0.25 + 3.00 = $10.75.
 /// </summary>
 static double EstimateUsd(TokenUsage usage){
  if(usage==null)return 0; long cached=Math.Max(0,Math.Min(usage.Input,usage.CachedInput)); long ordinaryInput=Math.Max(0,usage.Input-cached); return ordinaryInput/1000000.0*InputUsdPerMillion+cached/1000000.0*CachedInputUsdPerMillion+Math.Max(0,usage.Output)/1000000.0*OutputUsdPerMillion;
 }
 UIElement Projects(){
  // Shows up to six folders. The bar scale comes from the first row, so this relies on
  // _data.Projects already being sorted with the largest total first.
  StackPanel p=new StackPanel(); p.Children.Add(SectionTitle("工作文件夹消耗排行")); p.Children.Add(Hint("名称已自动美化；鼠标停留可查看原始文件夹名。")); List<ProjectUsage> rows=_data.Projects.Take(6).ToList(); long max=rows.Count==0?1:Math.Max(1,rows[0].Usage.Total);
  foreach(ProjectUsage item in rows){
   Grid row=new Grid{Margin=new Thickness(0,14,0,6)}; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); row.Children.Add(new TextBlock{Text=ProjectNameFormatter.Display(item.Name),FontWeight=FontWeights.SemiBold,ToolTip="原始文件夹："+item.Name}); TextBlock t=new TextBlock{Text=Number(item.Usage.Total),FontWeight=FontWeights.SemiBold}; Grid.SetColumn(t,1);row.Children.Add(t); p.Children.Add(row);
   p.Children.Add(new ProgressBar{Minimum=0,Maximum=max,Value=item.Usage.Total,Height=7,Foreground=Primary,Background=Paint("#ECEBF1"),BorderThickness=new Thickness(0)});
  } if(rows.Count==0)p.Children.Add(Empty("暂无项目数据")); return p;
 }
 UIElement TodayProjects(){
  // Shows up to ten of today's folders, with the same first-row scaling, so TodayProjects must
  // also be sorted largest first.
  StackPanel p=new StackPanel();p.Children.Add(SectionTitle("今日消耗排行"));p.Children.Add(Hint("只统计今天新增的 Token，按工作文件夹从高到低排列；每日零点重新开始。"));List<ProjectUsage> rows=_data.TodayProjects.Take(10).ToList();long max=rows.Count==0?1:Math.Max(1,rows[0].Usage.Total);int rank=1;
  foreach(ProjectUsage item in rows){Grid g=new Grid{Margin=new Thickness(0,14,0,6)};g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(38)});g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});g.Children.Add(new TextBlock{Text=rank.ToString(),Foreground=rank<=3?Primary:Muted,FontWeight=FontWeights.Bold});TextBlock name=new TextBlock{Text=ProjectNameFormatter.Display(item.Name),FontWeight=FontWeights.SemiBold,ToolTip="原始文件夹："+item.Name};Grid.SetColumn(name,1);g.Children.Add(name);TextBlock total=new TextBlock{Text=Number(item.Usage.Total),FontWeight=FontWeights.SemiBold};Grid.SetColumn(total,2);g.Children.Add(total);p.Children.Add(g);p.Children.Add(new ProgressBar{Minimum=0,Maximum=max,Value=item.Usage.Total,Height=7,Foreground=Primary,Background=Paint("#ECEBF1"),BorderThickness=new Thickness(0)});rank++;}
  if(rows.Count==0)p.Children.Add(Empty("今天还没有 Token 消耗"));return p;
 }
 UIElement Agents(){
  StackPanel p=new StackPanel();p.Children.Add(SectionTitle("Agent 消耗排行"));p.Children.Add(Hint("按不同 AI 编程助手归类。当前已接入 Codex；Claude Code 等接入后会自动出现在这里。"));
  // Agents are sorted here explicitly, so the first of the eight kept rows is the true maximum for
  // the bars.
  List<AgentUsage> rows=_data.Agents.OrderByDescending(item=>item.Total.Total).Take(8).ToList();long max=rows.Count==0?1:Math.Max(1,rows[0].Total.Total);
  // A blank display name falls back to the Agent identifier, which the tooltip always shows.
  foreach(AgentUsage item in rows){string name=string.IsNullOrWhiteSpace(item.DisplayName)?item.Agent:item.DisplayName;Grid g=new Grid{Margin=new Thickness(0,14,0,6)};g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});g.Children.Add(new TextBlock{Text=name+" · 今日 "+Number(item.Today.Total)+" · "+item.SessionCount+" 次会话",FontWeight=FontWeights.SemiBold,ToolTip="Agent："+item.Agent});TextBlock amount=new TextBlock{Text=Number(item.Total.Total),FontWeight=FontWeights.SemiBold};Grid.SetColumn(amount,1);g.Children.Add(amount);p.Children.Add(g);p.Children.Add(new ProgressBar{Minimum=0,Maximum=max,Value=item.Total.Total,Height=7,Foreground=Primary,Background=Paint("#ECEBF1"),BorderThickness=new Thickness(0)});}
  if(rows.Count==0)p.Children.Add(Empty("暂无 Agent 数据"));return p;
 }
}}
