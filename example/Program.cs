// The host's part, as the phone's scheduler does it: create the agent and run it once.
using DrateNor.HumanCalendar.Scheduler;
using Microsoft.Phone.Scheduler;

var completed = AgentHost.Run(new CalendarUpdater());
System.Console.WriteLine(completed ? "The agent completed." : "The agent did not complete.");
