/*
 * Writes a startup banner to the console: a title line, an ASCII-art block between two rule lines,
 * and two French lines that describe the agent and ask the user to keep it open.
 */
using System.Drawing;
using System.Text;

namespace MeltaVel.Core.Ascii;

public static class AsciiHelper
{
    public static void PrintLogo()
    {
        // Composite formatting fills {0} and {1}, so the title reads MELTAVEL.AGENT v1.0.1 between
        // asterisks.
        Console.WriteLine("                 *** {0}.{1} v1.0.1 ***", "MELTAVEL", "AGENT");
        Console.WriteLine("                        POWERED BY                         ");
        Console.WriteLine("_____________________________________________________________", Color.Gray);
        // In this verbatim string each doubled quote prints as one quote character, so edits to
        // the art must keep them doubled.
        Console.Write(@"
`7MN.   `7MF'  .g8""""""bgd   .g8""""8q.   `7MM""""""Mq.  `7MM""""""Mq. 
  MMN.    M  .dP'     `M .dP'    `YM.   MM   `MM.   MM   `MM.
  M YMb   M  dM'       ` dM'      `MM   MM   ,M9    MM   ,M9 
  M  `MN. M  MM          MM        MM   MMmmdM9     MMmmdM9  
  M   `MM.M  MM.         MM.      ,MP   MM  YM.     MM       
  M     YMM  `Mb.     ,' `Mb.    ,dP'   MM   `Mb.   MM       
.JML.    YM    `""bmmmd'    `""bmmd""'   .JMML. .JMM..JMML.     
", Color.DodgerBlue);
        Console.WriteLine("_____________________________________________________________\n", Color.Gray);
        Console.WriteLine($"MELTAVEL.AGENT permet de faire l'interface entre les ressources locales de votre PC et le launcher Web.");
        Console.WriteLine($"Veillez à garder l'agent ouvert pour garantir le bon fonctionnement du launcher.");
        Console.ResetColor();
    }
}
