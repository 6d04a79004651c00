/*
 * Runs one firmware update against a SimulatedGenesisMeter that holds two installed apps, using
 * the app images and the product.txt package file from the fw folder next to the executable.
 * Loading and validation must all succeed before anything is compared or written. The app list is
 * then printed before and after UpdateMeterFw, and the meter's drive-1 catalog is read and listed.
 * The exit code is 0 only when UpdateMeterFw returned true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs;

namespace GenesisFile.Example
{
    /// <summary>
    /// Updates the app firmware of a simulated meter from the sample folder fw.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var meter = new SimulatedGenesisMeter("PCB-EXAMPLE", new List<MeterApplications>
            {
                new MeterApplications { AppId = 0x10, AppName = "SYSTEM", IsInstalled = true, StrVersion = "1.00", Version = 0x0100 },
                new MeterApplications { AppId = 0x11, AppName = "SENSUSRADIO", IsInstalled = true, StrVersion = "2.00", Version = 0x0200 },
            });
            var fwFolder = Path.Combine(AppContext.BaseDirectory, "fw");
            var update = new MeterFwUpdate(meter);
            // The || chain stops at the first false, so LoadPackageFile runs only after
            // LoadFileApps succeeded, and validation runs only after both have loaded.
            if (!update.LoadFileApps(fwFolder) || !update.LoadPackageFile(Path.Combine(fwFolder, "product.txt"))
                || !update.ValidateFileAppsWithPackageFile())
            {
                Console.WriteLine("The sample folder does not hold a valid firmware package.");
                return 1;
            }

            update.CompareAllMeterAndFileApps();
            PrintApps("Before the update", meter);
            var updated = update.UpdateMeterFw();
            Console.WriteLine($"UpdateMeterFw: {updated}");
            PrintApps("After the update", meter);

            // The simulated meter answers every register read with an empty array while it is
            // logged out, so the catalog read needs this login.
            meter.ReLogin();
            new MeterFile(meter).ReadMeterFileCatalog(out var files, MeterFile.StrMeterDrive1);
            meter.Logout();
            Console.WriteLine("Drive 1: " + string.Join(", ", files));
            return updated ? 0 : 1;
        }

        private static void PrintApps(string title, SimulatedGenesisMeter meter)
        {
            Console.WriteLine(title);
            foreach (var app in meter.MeterAppListVersion)
            {
                Console.WriteLine($"  0x{app.AppId:X2} {app.AppName,-12} {app.StrVersion,-5} {app.Status}");
            }
        }
    }
}
