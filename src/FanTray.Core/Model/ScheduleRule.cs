/*
 * A time window on chosen weekdays, mapped to a mode id.
 */
using System;
using System.Collections.Generic;

namespace FanTray.Core.Model;

public sealed record ScheduleRule(TimeOnly Start, TimeOnly End, List<DayOfWeek> Days, string ModeId);
