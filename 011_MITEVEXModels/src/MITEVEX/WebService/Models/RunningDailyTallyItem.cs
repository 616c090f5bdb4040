namespace MITEVEX.WebService.Models;

public class RunningDailyTallyItem
{
}
