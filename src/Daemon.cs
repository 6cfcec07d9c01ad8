using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SmartDaemon {
	// Hands each new file in a folder to a program, never more than parallel at once
	class Daemon : IDisposable {
		String path, suffix, program;
		int parallel, logLevel, running;
		StreamWriter log;
		bool stopped;
		Queue<String> queue = new Queue<String>();
		HashSet<String> seen = new HashSet<String>();
		Timer timer;

		public Daemon(String path, String suffix, String program, int parallel, StreamWriter log, int logLevel) {
			this.path = path;
			this.suffix = suffix;
			this.program = program;
			this.parallel = parallel;
			this.log = log;
			this.logLevel = logLevel;
		}

		// Queues the files not handed out yet, then wakes the worker
		public void CheckDirectory() {
			Log(2, "Checking directory " + path);
			lock (this) {
				HashSet<String> files = new HashSet<String>();
				foreach (String file in Directory.GetFiles(path)) {
					if (file.EndsWith(suffix)) {
						files.Add(file);
						if (seen.Add(file) && !queue.Contains(file)) {
							queue.Enqueue(file);
						}
					}
				}
				// A file that left the folder is new again when it comes back
				seen.IntersectWith(files);
				Monitor.PulseAll(this);
			}
		}

		// Starts the queued files; after Stop, returns once every program has ended
		public void Run() {
			lock (this) {
				while (!stopped || running > 0) {
					if (!stopped && running < parallel && queue.Count > 0) {
						Start(queue.Dequeue());
					} else {
						Monitor.Wait(this);
					}
				}
			}
		}

		void Start(String file) {
			try {
				Process process = new Process();
				process.StartInfo = new ProcessStartInfo(program, "\"" + file + "\"");
				process.StartInfo.UseShellExecute = false;
				process.EnableRaisingEvents = true;
				process.Exited += delegate {
					Log(1, "Ended " + file + " with exit code " + process.ExitCode);
					lock (this) {
						running--;
						Monitor.PulseAll(this);
					}
				};
				process.Start();
				running++;
				Log(1, "Started " + program + " " + file);
			} catch (Exception e) {
				Log(0, "Cannot start " + program + " " + file + ": " + e.Message);
			}
		}

		public void Poll(int interval) {
			timer = new Timer(delegate { CheckDirectory(); }, null, interval, interval);
		}

		public void Stop() {
			lock (this) {
				stopped = true;
				Monitor.PulseAll(this);
			}
		}

		public void Dispose() {
			if (timer != null) {
				timer.Dispose();
			}
		}

		void Log(int level, String message) {
			if (level <= logLevel) {
				lock (log) {
					log.WriteLine(DateTime.Now + " " + message);
				}
			}
		}
	}
}
