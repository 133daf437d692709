/*
 * Reads sensor packets from a serial port, decodes four channels from each packet, filters them,
 * and then either prints every filtered sample or tracks beats on one filtered channel and prints
 * a summary line per beat. Main parses the arguments, builds the filters and buffers, opens the
 * port, and then waits on Console.ReadLine. DataReceviedHandler, raised by SerialPort for incoming
 * bytes, does the processing. It decodes and filters each sample and passes it to pointRecieved,
 * which updates the peak/valley state and ring buffers and calls beatDetected when a valley
 * follows a peak. All state lives in static fields that these methods share and that Main sets up
 * before the port opens.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;

namespace IWS920Command
{
    class Program
    {
        /// <summary>
        /// PACKET_LENGTH bytes make one sample set. BEAT_DISTANCE_AVERAGE_COUNT beat intervals and
        /// DATA_MAX_COUNT samples per channel are kept in ring buffers for the summaries.
        /// </summary>
        const int PACKET_LENGTH = 8, BEAT_DISTANCE_AVERAGE_COUNT = 6, DATA_MAX_COUNT = 1620;
        static int buffer_size = 4096;
        static string PortName = null;
        static int BaudRate = 115200;
        /// <summary>
        /// Set by /raw: print every filtered sample instead of running beat detection.
        /// </summary>
        static bool raw_mode = false;
        /// <summary>
        /// Each channel has its own filter instances because each filter keeps history for a single
        /// stream. Only the second R and IR channels get an IIR2 stage, and all four channels get
        /// an FIR stage.
        /// </summary>
        static IIR2 hpf_r2, hpf_ir2;
        static FIR lpf_r1, lpf_ir1, lpf_r2, lpf_ir2;
        static byte[] recv_buffer;
        static SerialPort sp;
        static byte[] packet_buffer;
        /// <summary>
        /// Write position in packet_buffer. It resets to 0 on a marker byte and wraps at
        /// PACKET_LENGTH.
        /// </summary>
        static int packet_buffer_count;
        /// <summary>
        /// True after the filtered IR signal has risen above 70% of max_value and before it falls
        /// below 70% of min_value.
        /// </summary>
        static bool is_falling;
        static double max_value, min_value;
        /// <summary>
        /// Number of samples since the last detected beat.
        /// </summary>
        static int beat_distance;
        static int[] beatDistances;
        static int beatDistancesIndex;
        static double heartRate;
        static double[] dataR1, dataIR1, dataR2, dataIR2;
        static int dataIndex, dataCount;

        static void Main(string[] args)
        {
            // Fixing the culture keeps number formatting in the output, such as the decimal
            // separator, the same on every machine.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;

            Assembly myAsm = Assembly.GetExecutingAssembly();
            Version version = myAsm.GetName().Version;
            AssemblyCopyrightAttribute attrCopyright = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(myAsm, typeof(AssemblyCopyrightAttribute));
            AssemblyTitleAttribute attrTitle = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(myAsm, typeof(AssemblyTitleAttribute));
            String name = String.Format("{0:s} version {1:d}.{2:d} build {3:d}", attrTitle.Title, version.Major, version.Minor, version.Build), copyright = attrCopyright.Copyright;

            hpf_r2 = new IIR2(IIR2.FilterProperty.HPF1_700mHZ_410SPS);
            hpf_ir2 = new IIR2(IIR2.FilterProperty.HPF1_700mHZ_410SPS);
            lpf_r1 = new FIR(FIR.FilterProperty.LPF_500mHZ_10HZ_410SPS);
            lpf_ir1 = new FIR(FIR.FilterProperty.LPF_500mHZ_10HZ_410SPS);
            lpf_r2 = new FIR(FIR.FilterProperty.LPF_500mHZ_10HZ_410SPS);
            lpf_ir2 = new FIR(FIR.FilterProperty.LPF_500mHZ_10HZ_410SPS);

            // Options are handled in order. /? or an unknown option ends Main before the port
            // opens, and /port consumes the argument that follows it.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "/?":
                        Console.WriteLine(name);
                        Console.WriteLine(copyright);
                        Console.WriteLine("http://vendor-a.example/ http://vendor-b.example/");
                        Console.WriteLine("Usage: iws920dsp /port [PortName]");
                        return;
                    case "/raw":
                        raw_mode = true;
                        continue;
                    case "/port":
                        try
                        {
                            if (args.Length <= (i+1))
                                throw new InvalidDataException("PortName is not specified.");
                            if (string.IsNullOrEmpty(args[i + 1]))
                                throw new InvalidDataException("Invalid port");
                            PortName = args[i + 1];
                            i++;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            Environment.Exit(-1);
                        }
                        continue;
                }
                Console.Error.WriteLine("Unknown option: " + args[i]);
                return;
            }

            if (PortName == null)
            {
                Console.Error.WriteLine("/port must be set. Use /? for usage.");
                Environment.Exit(-1);
            }

            is_falling = false;
            min_value = max_value = 0;
            beat_distance = 0;
            beatDistances = new int[BEAT_DISTANCE_AVERAGE_COUNT];
            beatDistancesIndex = 0;
            heartRate = 0;
            packet_buffer = new byte[PACKET_LENGTH];
            dataR1 = new double[DATA_MAX_COUNT];
            dataIR1 = new double[DATA_MAX_COUNT];
            dataR2 = new double[DATA_MAX_COUNT];
            dataIR2 = new double[DATA_MAX_COUNT];
            dataCount = dataIndex = 0;
            recv_buffer = new byte[buffer_size];

            try
            {
                sp = new SerialPort(PortName, BaudRate);
                sp.DataReceived += new SerialDataReceivedEventHandler(DataReceviedHandler);
                sp.Open();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot start to recieve: " + e.Message);
                Environment.Exit(-1);
            }

            // Polls once a second and ends the process with -1 if the port has closed. Without
            // this, Main would keep waiting for Enter while no data arrives.
            Task.Factory.StartNew(delegate()
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    if (!sp.IsOpen)
                    {
                        Console.Error.WriteLine("Port is closed.");
                        Environment.Exit(-1);
                    }
                }
            });

            // Blocks the main thread until Enter is pressed, while port events are handled on
            // other threads. Returning here ends Main.
            Console.ReadLine();

            return;
        }

        /// <summary>
        /// Called when a peek of IR was detected.
        /// Calculate heart rate and standard distribution of beat time.
        /// And print it to terminal with other useful values.
        /// </summary>
        private static void beatDetected()
        {
            double average = 0, dist = 0;
            int i;

            //calculate heart rate
            for (i = 0; i < BEAT_DISTANCE_AVERAGE_COUNT; i++)
                average += beatDistances[i];
            // Slots not yet filled hold 0 until six beats are stored, which pulls the average
            // down. For example, an average of 410 samples gives 60 * 409.6 / 410 ≈ 59.9, printed
            // as 60.
            average /= BEAT_DISTANCE_AVERAGE_COUNT;
            heartRate = 60 * 409.6 / average;
            
            //calculate standard distribution of beat time
            for (i = 0; i < BEAT_DISTANCE_AVERAGE_COUNT; i++)
                dist += (beatDistances[i] - average) * (beatDistances[i] - average);
            // Population standard deviation of the six intervals, measured in samples.
            dist = Math.Sqrt(dist / BEAT_DISTANCE_AVERAGE_COUNT);

            double avr_ir = 0, avr_r = 0, rms_r = 0, rms_ir = 0, rms_ratio, stress;
            // The averages span all DATA_MAX_COUNT slots, so until 1620 samples have arrived the
            // zero-filled slots are included.
            for (i = 0; i < DATA_MAX_COUNT; i++)
                avr_r += dataR1[i];
            for (i = 0; i < DATA_MAX_COUNT; i++)
                avr_ir += dataIR1[i];
            for (i = 0; i < DATA_MAX_COUNT; i++)
                rms_r += (dataR2[i]/4.7) * (dataR2[i]/4.7);
            for (i = 0; i < DATA_MAX_COUNT; i++)
                rms_ir += (dataIR2[i]/4.7) * (dataIR2[i]/4.7);
            avr_r /= DATA_MAX_COUNT;
            avr_ir /= DATA_MAX_COUNT;
            rms_r = Math.Sqrt(rms_r / DATA_MAX_COUNT);
            rms_ir = Math.Sqrt(rms_ir / DATA_MAX_COUNT);
            // The 4.7 divisor on both RMS sums cancels in this ratio, which compares
            // RMS(R2)/mean(R1) with RMS(IR2)/mean(IR1). A ratio of 1.0 gives stress 110 - 25 = 85.
            rms_ratio = (rms_r / avr_r) / (rms_ir / avr_ir);
            stress = 110.0 - 25.0 * rms_ratio;

            // Tab-separated columns: sample count, heart rate, interval deviation, IR
            // peak-to-valley span, ratio, and stress.
            Console.WriteLine(
                "{0:d}\t{1:f0}\t{2:f0}\t{3:f2}\t{4:f2}\t{5:f0}"
                , dataCount, heartRate, dist, (max_value - min_value), rms_ratio, stress
            );
        }

        /// <summary>
        /// Called when received 1 point of data.
        /// This function calculate times of partitions between peek and valley.
        /// </summary>
        /// <see>beatDetected</see>
        /// <param name="value_r1">data of r channel after converted from analog.</param>
        /// <param name="value_r2">data of r channel after filtered.</param>
        /// <param name="value_ir1">data of ir channel after converted from analog.</param>
        /// <param name="value_ir2">data of ir channel after filtered.</param>
        private static void pointRecieved(double value_r1, double value_r2, double value_ir1, double value_ir2)
        {
            // A beat is counted when, while falling, the IR sample drops below 70% of min_value;
            // with min_value at -1.0 the threshold is -0.7. The interval goes into the six-slot
            // ring and beatDetected runs before beat_distance resets, so the triggering sample is
            // not counted in the next interval.
            if (is_falling && min_value * 0.7 > value_ir2)
            {
                is_falling = false;
                beatDistances[beatDistancesIndex] = beat_distance;
                if ((++beatDistancesIndex) == BEAT_DISTANCE_AVERAGE_COUNT)
                    beatDistancesIndex = 0;

                beatDetected();

                beat_distance = 0;
            }
            else if (!is_falling && max_value * 0.7 < value_ir2)
            {
                is_falling = true;
                beat_distance++;
            }
            else
            {
                // The extremes decay and extend only in this branch. A factor of 0.999 halves an
                // extreme that is not refreshed in about 693 samples, so the thresholds follow a
                // shrinking signal.
                min_value *= 0.999;
                max_value *= 0.999;

                if (max_value < value_ir2)
                    max_value = value_ir2;
                if (min_value > value_ir2)
                    min_value = value_ir2;

                beat_distance++;
            }

            // Every sample goes into the four ring buffers whichever branch ran. dataCount keeps
            // rising past DATA_MAX_COUNT and is printed as a running total.
            dataR1[dataIndex] = value_r1;
            dataIR1[dataIndex] = value_ir1;
            dataR2[dataIndex] = value_r2;
            dataIR2[dataIndex] = value_ir2;
            if ((++dataIndex) == DATA_MAX_COUNT)
                dataIndex = 0;
            dataCount++;
        }

        /// <summary>
        /// Called automatically when received data from serial port.
        /// This function filters the value and calls pointRecieved function.
        /// </summary>
        /// <param name="sender">SerialPort which received data.</param>
        /// <param name="e"></param>
        private static void DataReceviedHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            double value_r1, value_r2, value_ir1, value_ir2;
            ushort value;
            SerialPort sp = (SerialPort)sender;

            if (!sp.IsOpen)
                return;
            // Reads at most 4096 bytes per event; any further bytes stay queued in the port.
            int length = sp.Read(recv_buffer, 0, Math.Min(sp.BytesToRead, recv_buffer.Length));
            for (int i = 0; i < length; i++)
            {
                // A byte with its top bit set ends a packet and resets the position, so a stream
                // that starts mid-packet realigns at the next marker. Slots not written since the
                // previous marker keep their earlier bytes.
                packet_buffer[packet_buffer_count] = recv_buffer[i];
                if ((++packet_buffer_count) == PACKET_LENGTH)
                    packet_buffer_count = 0;
                if ((recv_buffer[i] & 0x80) != 0)
                {
                    packet_buffer_count = 0;
                    // Each channel is 11 bits: the low 4 bits of one byte shifted left by 7,
                    // joined with the low 7 bits of the next; the mask also removes the marker
                    // bit. For example, 0x05 and 0x20 give 5*128+32 = 672, and 672/2048 =
                    // 0.328125. Results lie in [0, 1), with 0.1 added for r1.
                    value = (ushort)((((0xf & packet_buffer[0]) << 7) | (0x7f & packet_buffer[1])));
                    value_r1 = ((double)value) / 2048 + 0.1;
                    value = (ushort)((((0xf & packet_buffer[2]) << 7) | (0x7f & packet_buffer[3])));
                    value_r2 = ((double)value) / 2048;
                    value = (ushort)((((0xf & packet_buffer[4]) << 7) | (0x7f & packet_buffer[5])));
                    value_ir1 = ((double)value) / 2048;
                    value = (ushort)((((0xf & packet_buffer[6]) << 7) | (0x7f & packet_buffer[7])));
                    value_ir2 = ((double)value) / 2048;

                    // The IIR2 stage runs before the FIR stage, and only on the second R and IR
                    // channels.
                    value_r2 = hpf_r2.filter(value_r2);
                    value_ir2 = hpf_ir2.filter(value_ir2);

                    value_r1 = lpf_r1.filter(value_r1);
                    value_r2 = lpf_r2.filter(value_r2);
                    value_ir1 = lpf_ir1.filter(value_ir1);
                    value_ir2 = lpf_ir2.filter(value_ir2);

                    if (raw_mode)
                    {
                        // Raw lines print both first channels before both second channels, which
                        // differs from pointRecieved's parameter order.
                        Console.WriteLine("{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}", value_r1, value_ir1, value_r2, value_ir2);
                    }
                    else
                    {
                        pointRecieved(value_r1, value_r2, value_ir1, value_ir2);
                    }
                }
            }
        }
    }
}
