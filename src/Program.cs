/*
 * Hands a new SergiProSektoru and the command-line arguments to Baslat.Calistir, and returns its
 * integer result as the process exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace SergiPro;

public static class Giris
{
    /// <summary>
    /// Runs the main thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        return Baslat.Calistir(new SergiProSektoru(), args);
    }
}
