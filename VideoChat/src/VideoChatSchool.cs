/*
 * A window that exchanges camera frames, presence, capture state and a visitor name with another
 * end through a SharedDictionary, and drives Phidget hardware: a light on output 2, a camera
 * servo, a force and proximity sensor kit and an RFID reader. The constructor starts the camera
 * and sets the flags, then openConnection opens the dictionary and starts three timers. SD_Opened
 * sets up the subscriptions and seeds the presence and capture keys. Presence comes from the radio
 * buttons or the force sensor. checkPresence combines the local flags with /ClientIsHere and
 * /ClientCameraCapturing to choose the light state and whether frames go out every 200 ms
 * (two-way) or every 3000 ms (awareness).
 */
#region Using directives

using System;
using System.Drawing.Imaging;
using System.Windows.Forms;

using EasyImages;
using MeldaRel.GTNetworking;


#endregion

namespace VideoChat
{
	/// <summary>
	/// Video Chat form for the school side
	/// </summary>
	public class VideoChatSchool : System.Windows.Forms.Form
	{
		/// <summary>
		/// Keys beginning /Server are written by this form and /Client keys are read from it;
		/// SD_Opened seeds both kinds before checkPresence casts them to bool.
		/// </summary>
		SharedDictionary SD;
		Subscription imageSubscription;
		Subscription pingSubscription;
		Subscription isHereSubscription;
		Subscription callerIDSubscription;
		Subscription cameraCapturingSubscription;

		private System.Windows.Forms.PictureBox videoDisplay;
		private System.Windows.Forms.PictureBox mirrorDisplay;
		private System.Windows.Forms.PictureBox actualDisplay;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private MeldaRel.SharedPhidgets.ConnectionManager connectionManager1;
		private MeldaRel.SharedPhidgets.InterfaceKit interfaceKit1;
		private System.Windows.Forms.Button playButton;
		private MeldaRel.SharedPhidgets.Servo servo1;
		
		//******
		EasyImages.CameraClient wc;

		/// <summary>
		/// Local presence; only setPresence changes it.
		/// </summary>
		bool present;
		/// <summary>
		/// Set true only by checkPresence when both sides are here and both are capturing; it gates
		/// snapTimer and blocks awarenessTimer.
		/// </summary>
		bool twoWayTransmitting;
		bool cameraCapturing;
		/// <summary>
		/// While true, recordingLightTimer toggles output 2; "solid" and "none" clear it and set
		/// the output directly.
		/// </summary>
		bool blinkingRecordState;
		/// <summary>
		/// While true, rfid1_Tag replaces the visitor name with each tag read.
		/// </summary>
		bool checkRFID;
		/// <summary>
		/// "--" means nobody is here and "Visitor" means someone is here but no tag has been
		/// matched; setPresence compares against both literals.
		/// </summary>
		string visitorRFIDName;

		Timer awarenessTimer;
		Timer recordingLightTimer;
		Timer snapTimer;

		//Snap interval in milliseconds
		const int SNAP_INTERVAL= 200;
		//Awareness interval in milliseconds
		const int AWARENESS_INTERVAL = 3000;
		//How many proximity polls before action is taken
		const int PROXIMITY_MIN_TIMES = 5;
		//How long between recording light blinks in milliseconds
		const int RECORDING_LIGHT_INTERVAL = 500;
		//Time between resending checking RFID tag in ms
		const int CHECK_RFID_INTERVAL=1000;
		//Servo position when OFF
		const int CAMERA_AWAY_POSITION=180;
		//Servo position when ON 
		const int CAMERA_TOWARD_POSITION=0;
		//Image quality of jpgs
		const int JPEG_QUALITY=15;

		/// <summary>
		/// Counts consecutive in-range proximity readings; any out-of-range reading resets it.
		/// </summary>
		int proxCount;

		private long timeOfLastPing = System.DateTime.Now.Ticks;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.GroupBox cameraControlGroupBox;
		private MeldaRel.SharedPhidgets.RFID rfid1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label recordingLabel;
		private System.Windows.Forms.RadioButton hereRadiobutton;
		private System.Windows.Forms.RadioButton notHereRadiobutton;
		private System.Windows.Forms.TextBox visitorTextBox;


		/// <summary>
		/// Constructor for Main GUI
		/// </summary>
		public VideoChatSchool()
		{
			//
			// Required for Windows Form Designer support
			//
			Form.CheckForIllegalCrossThreadCalls = false;
			
			// Must run first, because everything below uses controls and Phidget components that
			// it creates.
			InitializeComponent();
			
			awarenessTimer = new Timer();
			awarenessTimer.Interval = AWARENESS_INTERVAL;

			recordingLightTimer = new Timer();
			recordingLightTimer.Interval= RECORDING_LIGHT_INTERVAL;
			
			snapTimer = new Timer();
			snapTimer.Interval = SNAP_INTERVAL;
			
			// start the camera when starting the application
			wc = new EasyImages.CameraClient("DefaultCamera");
			// Each camera frame goes to mirrorDisplay as it arrives, on whatever thread raises the
			// event.
			wc.ReceivedFrame += new EasyImages.CameraClient.ReceivedFrameEventHandler(wc_ReceivedFrame);
			wc.Start();
			
			present = false;
			checkRFID = false;
			blinkingRecordState=true;
			twoWayTransmitting = false;
			cameraCapturing = true;//so when start, the system assumes camera is on, therefore turns off.

			proxCount = 0;

			visitorRFIDName = "--";

			// The subscriptions are created here but are bound to SD and given patterns only in
			// SD_Opened, once the connection is open.
			SD = new SharedDictionary();
			pingSubscription = new Subscription();
			imageSubscription = new Subscription();
			isHereSubscription = new Subscription();
			callerIDSubscription = new Subscription();
			cameraCapturingSubscription = new Subscription();

			// The timers are attached and started inside this call, so no tick runs before it.
			openConnection();


			//Camera system begins open (first 4 lines)
			playButton.Enabled = false;
			stopButton.Enabled = true;
			recordingLabel.ForeColor = System.Drawing.Color.Goldenrod;
			visitorTextBox.Text = visitorRFIDName;

			//If phidgets are attached, we are instantiating and deciding
			//how to handle the UI based on what is attached.
			if(interfaceKit1.Attached) {
				hereRadiobutton.Enabled = false;
				notHereRadiobutton.Enabled = false;
			} else {
				hereRadiobutton.Enabled = true;
				notHereRadiobutton.Enabled = true;                
			}

			// The button starts unchecked, so this raises presenceRadioGroup_CheckedChanged, which
			// runs setPresence(false) and checkPresence before the constructor returns.
			notHereRadiobutton.Checked = true; // assume they are not there at beginning. set hardware or GUI to reflect this. will copy to remote computer
			if (rfid1.Attached) {//RFID information to display and text entry boxes disabled if phidget is attached
				label1.Enabled = false;
				visitorTextBox.Enabled = false;
			} else {
				if (notHereRadiobutton.Checked) {//RFID information to display and text entry boxes disabled if 'away' state is on
					label1.Enabled = false;
					visitorTextBox.Enabled = false;
				} else {
					label1.Enabled = true;
					visitorTextBox.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Publishes a JPEG of the current frame to /ServerImage every AWARENESS_INTERVAL, but only
		/// while capturing and not in two-way mode. setCamera(1) also calls it directly with null
		/// arguments.
		/// </summary>
		private void awarenessTimer_Tick(object sender, EventArgs e){
			/*
			Timer only run when not transmitting two way and camera capturing.
			Provides another means of communicating that this person is there...like a
			heart beat.
			*/
			if(twoWayTransmitting) return;
			if(!cameraCapturing) return;
			if(SD.Status == ConnectionStatus.Opened){
				if(SD.ConnectionType==ConnectionType.ClientServer){
					//client has to update its video. only the server can change the number
					//of transmitted picturebox frames by sending something to the dictionary.
					SD["/ServerImage"] = new JPEG(wc.GetFrame(),JPEG_QUALITY);
					// Reads the image back from /ServerImage, so the "sent frame" box shows the
					// JPEG at JPEG_QUALITY rather than the raw frame.
					if(SD.Contains("/ServerImage")){
								RecievedImageToControl(actualDisplay,((JPEG)SD["/ServerImage"]).GetImage());
					}
				}
			}
		}

		private void recordingLightTimer_Tick(object sender, EventArgs e){
			// With the 500 ms interval, the output flips on each tick, giving one full on/off
			// cycle per second.
			if(blinkingRecordState){//only blink light if allowed
				if((interfaceKit1!=null)&&(interfaceKit1.Attached))
					interfaceKit1.Outputs[2].State=!interfaceKit1.Outputs[2].State;
			}
		}

		/// <summary>
		/// RecievedImageToControl marshals to the UI thread when the camera event arrives on
		/// another thread.
		/// </summary>
		private void wc_ReceivedFrame(object sender, CameraEventArgs e) {
			RecievedImageToControl(mirrorDisplay,e.Bitmap);
		}


		/// <summary>
		/// Connects to SharedDictionary on the network and sets or assigns values for the Device
		/// </summary>
		void openConnection()
		{
			SD.Url = "tcp://localhost:TwinnedMediaSpace";
			// The handlers are attached before Open so that SD_Opened is not missed.
			SD.Opened += new EventHandler(SD_Opened);
			SD.Closed += new EventHandler(SD_Closed);   

			SD.Open();

			// Hooked whether or not the kit is attached yet: an auto-attaching kit may attach later.
			if(interfaceKit1!=null)
				interfaceKit1.SensorChange += new MeldaRel.SharedPhidgets.IndexSensorChangeEventHandler(interfaceKit1_SensorChange);

			//Camera awareness polling
			awarenessTimer.Tick += new EventHandler(awarenessTimer_Tick);
			awarenessTimer.Start();
			recordingLightTimer.Tick += new EventHandler(recordingLightTimer_Tick);
			recordingLightTimer.Start();
			// snapTimer ticks every 200 ms even when idle; snapTimer_Tick acts only in two-way
			// mode, giving up to five frames a second.
			snapTimer.Tick += new EventHandler(snapTimer_Tick);
			snapTimer.Start();
		}

		private void snapTimer_Tick(object sender, EventArgs e){
			if(twoWayTransmitting){
				takeSnap();
			}
		}

		/// <summary>
		/// Event that is fired when the connection is established.
		/// Sets the connectionExists property when the event fires and also
		/// initializes the subscription
		/// </summary>
		void SD_Opened(object sender, EventArgs e) {
			// Each subscription follows the same order: BeginInit, set Dictionary and, in
			// ClientServer mode, Pattern, attach Notified, then EndInit.
			imageSubscription.BeginInit();
			imageSubscription.Dictionary = SD;
			if(SD.ConnectionType==ConnectionType.ClientServer)
				imageSubscription.Pattern = "/ClientImage";
			imageSubscription.Notified += new SubscriptionEventHandler(imageSubscription_Notified);
			imageSubscription.EndInit();

			pingSubscription.BeginInit();
			pingSubscription.Dictionary = SD;
			if(SD.ConnectionType==ConnectionType.ClientServer)
				pingSubscription.Pattern = "/ClientPing";
			pingSubscription.Notified += new SubscriptionEventHandler(pingSubscription_Notified);
			pingSubscription.EndInit();


			isHereSubscription.BeginInit();
			isHereSubscription.Dictionary = SD;
			if(SD.ConnectionType==ConnectionType.ClientServer){
				isHereSubscription.Pattern = "/ClientIsHere";
			}
			isHereSubscription.Notified += new SubscriptionEventHandler(isHereSubscription_Notified);
			isHereSubscription.EndInit();


			callerIDSubscription.BeginInit();
			callerIDSubscription.Dictionary = SD;
			if(SD.ConnectionType==ConnectionType.ClientServer)
				callerIDSubscription.Pattern = "/ClientCallerID";
			callerIDSubscription.Notified += new SubscriptionEventHandler(callerIDSubscription_Notified);
			callerIDSubscription.EndInit();

			
			cameraCapturingSubscription.BeginInit();
			cameraCapturingSubscription.Dictionary = SD;
			if(SD.ConnectionType==ConnectionType.ClientServer){
				cameraCapturingSubscription.Pattern = "/ClientCameraCapturing";
				// The other end's flag is seeded only where it has not written it yet.
				if(!SD.Contains("/ClientCameraCapturing")) SD["/ClientCameraCapturing"] = false;
				// This value is replaced a few lines below by the real capture flag.
				SD["/ServerCameraCapturing"] = false;
			}
			cameraCapturingSubscription.Notified += new SubscriptionEventHandler(cameraCapturingSubscription_Notified);
			cameraCapturingSubscription.EndInit();

			// Publishes the actual local capture state, overwriting the false seeded above.
			if(cameraCapturing)SD["/ServerCameraCapturing"] = true;
			else SD["/ServerCameraCapturing"] = false;
			
			// Both presence flags start false, so checkPresence reads a value even before the
			// other end has written; what the other end has already written stays.
			if(!SD.Contains("/ClientIsHere")) SD["/ClientIsHere"] = false;
			// present is not consulted here, so the other end sees this side as away until
			// setPresence runs again.
			SD["/ServerIsHere"] = false;

			SD["/ClientImage.unreliable"] = true;
			SD["/ServerImage.unreliable"] = true;

			
		}

		/// <summary>
		/// SharedDictionary connection was closed.
		/// Turns the recording light off.
		/// </summary>
		void SD_Closed(object sender, EventArgs args) {
			// The flag must be cleared before the output is forced off; otherwise the
			// still-running light timer would toggle it back on.
			blinkingRecordState = false;
			if(interfaceKit1!=null&&interfaceKit1.Attached)
				interfaceKit1.Outputs[2].State = false;
		}

		/// <summary>
		/// GetFrame is called twice, so the published JPEG and the displayed frame may be different
		/// frames.
		/// </summary>
		private void takeSnap(){
			if(twoWayTransmitting){
	
				SD["/ServerImage"] = new JPEG(wc.GetFrame(),JPEG_QUALITY);
				
				RecievedImageToControl(actualDisplay,wc.GetFrame());
			}
		}

		/// <summary>
		/// Image has arrived. Update the other pictureBoxes
		/// </summary>
		void imageSubscription_Notified(object sender, SubscriptionEventArgs e) {

			// For a value that is not a JPEG, image is null and videoDisplay keeps its last
			// picture.
			JPEG image = e.Value as JPEG;

			if(image != null) {
				RecievedImageToControl(videoDisplay,image.GetImage());
			} 

			//if the client ask for image refresh, then you would update your actual image pictureBox
			//as you are the server and would have access to the latest real time situation properly
			if(SD.ConnectionType==ConnectionType.ClientServer) {
				
				// Each incoming client image also refreshes actualDisplay and is answered with a
				// /ServerPing write.
				if(SD.Contains("/ServerImage") && SD["/ServerImage"] != null)
					RecievedImageToControl(actualDisplay,((JPEG)SD["/ServerImage"]).GetImage());

				SD["/ServerPing"] = "ping!";
			}
		}

		/// <summary>
		/// Ping has arrived
		/// </summary>
		void pingSubscription_Notified(object sender, SubscriptionEventArgs e) 
		{
		}

		/// <summary>
		/// New caller ID has arrived
		/// </summary>
		void callerIDSubscription_Notified(object sender, SubscriptionEventArgs e) 
		{

		}

		void cameraCapturingSubscription_Notified(object sender, SubscriptionEventArgs e) {
			checkPresence();
		}

		/// <summary>
		/// Four states are built from present and /ClientIsHere. Only "both here" with both sides
		/// capturing turns on the solid light and two-way mode and sends a snap at once; every
		/// other case clears twoWayTransmitting and blinks the light if capturing, otherwise sets
		/// "none". For example, with both here, local capture on and /ClientCameraCapturing false,
		/// the light blinks and nothing is streamed.
		/// </summary>
		private void checkPresence(){
			// The presence notifications arrive on the link's threads, and the lights are controls.
			if(InvokeRequired){ BeginInvoke(new MethodInvoker(checkPresence)); return; }
			bool otherPresent = false;

			if(SD.ConnectionType.Equals(ConnectionType.ClientServer)){
				// The cast requires a bool; SD_Opened seeds the key with false.
				otherPresent = (bool)SD["/ClientIsHere"];
				System.Console.WriteLine("otherPresent: " + otherPresent);
			}


			if(present && !otherPresent){
				System.Console.WriteLine("State 1: this here, other isn't");
				// Set only in this state; setPresence(false) clears it.
				SD["/WaitingOnHome"] = true;
				twoWayTransmitting = false;
				if(cameraCapturing)
					setRecordingStateLights("blink");
				else setRecordingStateLights("none");
			}else if((!present) && (otherPresent)){
				System.Console.WriteLine("State 2: This not here, other is here");
				twoWayTransmitting = false;
				if(cameraCapturing)
					setRecordingStateLights("blink");
				else setRecordingStateLights("none");
			}else if(present && otherPresent){
				System.Console.WriteLine("State 3: Both here");
				if(cameraCapturing && (bool)SD["/ClientCameraCapturing"]){
					setRecordingStateLights("solid");
					twoWayTransmitting = true;
					takeSnap();
				}else if (cameraCapturing && !(bool)SD["/ClientCameraCapturing"]){
					setRecordingStateLights("blink");
					twoWayTransmitting = false;
				}else if((!cameraCapturing) && (bool)SD["/ClientCameraCapturing"]){
					System.Console.WriteLine("cameraCapturing: "+cameraCapturing);
					System.Console.WriteLine("this not capturing, other is");
					setRecordingStateLights("none");
					twoWayTransmitting = false;
				}else if((!cameraCapturing) && (!(bool)SD["/ClientCameraCapturing"])){
					System.Console.WriteLine("cameraCapturing: "+cameraCapturing);
					System.Console.WriteLine("this not capturing, other not capturing");
					setRecordingStateLights("none");
					twoWayTransmitting = false;
				}
			}else if((!present) && (!otherPresent)){
				System.Console.WriteLine("State 4: Both not here");
				twoWayTransmitting = false;
				if(cameraCapturing)
					setRecordingStateLights("blink");
				else setRecordingStateLights("none");
			}
		}

		private void isHereSubscription_Notified(object sender, SubscriptionEventArgs e) {
			checkPresence();
		}

		private void VideoChatSchool_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e) {
			wc.Stop();
			// "none" also publishes /ServerCameraCapturing as false and turns the light off; it
			// runs before SD.Close, while the connection can still carry the write.
			setRecordingStateLights("none");
			if(SD.Status == ConnectionStatus.Opened){
				SD.Close();
			}
		}

		/// <summary>
		/// Updates present and mirrors it to /ServerIsHere; leaving also clears /WaitingOnHome. It
		/// does not call checkPresence; callers do. With the reader attached, an arrival with "--"
		/// sets "Visitor" and arms checkRFID. A later arrival with a matched name disarms it, and
		/// leaving resets the name to "--".
		/// </summary>
		private void setPresence(bool pres){
			if(pres){
				present = true;
				if(SD.ConnectionType==ConnectionType.ClientServer){
					SD["/ServerIsHere"] = true;
				}
			}else{
				present = false;
				if(SD.ConnectionType==ConnectionType.ClientServer){
					SD["/ServerIsHere"] = false;
					SD["/WaitingOnHome"] = false;

				}
			}

			//if we are here and RFID is attached, try to read it if we havn't already.
			if(rfid1.Attached){
				if(present){
					if(visitorRFIDName.Equals("--")){
						visitorRFIDName = "Visitor";
						// Setting Text raises visitorTextBox_TextChanged, which publishes the same
						// caller ID again.
						visitorTextBox.Text = visitorRFIDName;
						SD["/ServerCallerID"] = visitorRFIDName;
						checkRFID = true;
					}else if(!(visitorRFIDName.Equals("Visitor")) && !(visitorRFIDName.Equals("--"))){
						checkRFID = false;
					}else if (visitorRFIDName.Equals("Visitor")){
						checkRFID = true;
					}
				}else{
					visitorRFIDName = "--";
					SD["/ServerCallerID"] = visitorRFIDName;
					visitorTextBox.Text = visitorRFIDName;
					checkRFID = false;
				}
			}
		}

		private void interfaceKit1_SensorChange(object sender, MeldaRel.SharedPhidgets.IndexSensorChangeEventArgs e){
			// Sensor readings are dropped until the connection is open.
			if(SD.Status != ConnectionStatus.Opened) return;

			// Setting Checked raises presenceRadioGroup_CheckedChanged, which calls setPresence
			// and checkPresence.
			if(e.Index == 0){//fsr
				//low reading switches to here state, update radioboxes
				if(e.Value >= 100 )
					notHereRadiobutton.Checked = true;
				else if(e.Value < 100 )
					hereRadiobutton.Checked = true;
			}else if(e.Index == 1) {//prox sensor
				//world of dumb if's. May need to change if prox sensor
				//is in a mount                                    
				if((e.Value >= 200) && (e.Value <= 250)){
					//snapped!   
					proxCount ++;
					// The camera toggles after five consecutive readings in 200–250. For example,
					// 210, 220, 260 resets the count to 0, while five readings of 230 toggle it
					// and reset the count.
					if(proxCount >= PROXIMITY_MIN_TIMES){
						proxCount = 0;
						if(cameraCapturing)setCamera(0);
						else setCamera(1);
					}                               
				}else proxCount = 0;

			}


		}

		/// <summary>
		/// "solid" lights output 2 steadily, and "blink" leaves the toggling to
		/// recordingLightTimer. "none" also sets cameraCapturing to false and publishes it, so it
		/// changes capture state, not just the lights. Other strings only log.
		/// </summary>
		private void setRecordingStateLights(string state){
			switch(state)
			{
				case "solid": //solid
					System.Console.WriteLine("Solid both transmitting");
					recordingLabel.ForeColor = System.Drawing.Color.Red;
					blinkingRecordState=false;
					if((interfaceKit1!=null)&&(interfaceKit1.Attached))
						interfaceKit1.Outputs[2].State = true;
					break;
				case "blink": //blinking
					System.Console.WriteLine("Blinking awareness state");
					recordingLabel.ForeColor = System.Drawing.Color.Goldenrod;
					blinkingRecordState = true;
					break;
				case "none": //none
					System.Console.WriteLine("not capturing anything");
					cameraCapturing = false;
					SD["/ServerCameraCapturing"] = cameraCapturing;
					recordingLabel.ForeColor = System.Drawing.Color.LightGray;
					blinkingRecordState=false;
					if((interfaceKit1!=null)&&(interfaceKit1.Attached))
						interfaceKit1.Outputs[2].State = false;
					break;
				default:
					System.Console.WriteLine("default recording state lights");
					break;
			}
			// Forces the label to repaint with its new colour.
			recordingLabel.Invalidate();
		}


		public delegate void SetControlImage(PictureBox icontrol,System.Drawing.Bitmap image);
		/// <summary>
		/// Sets the incoming image to the specified PictureBox
		/// </summary>
		public void RecievedImageToControl(PictureBox icontrol, System.Drawing.Image image)
		{
			if(icontrol.InvokeRequired)
			{
				SetControlImage d = new SetControlImage(RecievedImageToControl);
				this.BeginInvoke(d, new object[]{icontrol, image});
			}
			else
			{
				icontrol.Image = image;
			}
		}
		//************** Methods to do the work locally *****************


		private void playButton_Click(object sender, System.EventArgs e)
		{
			setCamera(1);
		}

		private void stopButton_Click(object sender, System.EventArgs e)
		{
			setCamera(0);
		}

		/// <summary>
		/// Action 0 stops the camera, turns the servo to CAMERA_AWAY_POSITION, stops the awareness
		/// timer and publishes a still image. Action 1 restarts the camera and timer, turns the
		/// servo to CAMERA_TOWARD_POSITION and sends a frame at once. Both then publish the capture
		/// flag and rerun checkPresence. Any other value only logs.
		/// </summary>
		private void setCamera(int action){

			//action of 0 turns camera off (Should become away mode), 1 turns camera on (back to awareness mode)
			switch(action){
				case 0:
					//Camera system send to away
					wc.Stop();
					playButton.Enabled=true;
					stopButton.Enabled=false;
					if(servo1.Attached)	servo1.Motors[0].Position = CAMERA_AWAY_POSITION;
					awarenessTimer.Stop();
					twoWayTransmitting = false;
					cameraCapturing=false;
					//it is valid to automatically mark they've left if you use the camera control buttons
					if(hereRadiobutton.Checked) setPresence(true); else setPresence(false);
					// Loaded from the working directory, through memory so that the file is not held
					// open. Reading throws if the file is missing, which aborts the rest of this method.
					System.Drawing.Image im = System.Drawing.Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes("stopped.jpg")));
					RecievedImageToControl(actualDisplay,im);
					if(SD.Status == ConnectionStatus.Opened){
						if(SD.ConnectionType==ConnectionType.ClientServer){
							// The still image is published so that the other end's view of this
							// side shows it instead of the last live frame.
							SD["/ServerImage"] = new JPEG(im,JPEG_QUALITY);
						}
					}
					break;
				case 1:
					//Camera system send to awareness
					wc.Start();
					playButton.Enabled=false;
					stopButton.Enabled=true;
					if(servo1.Attached) servo1.Motors[0].Position = CAMERA_TOWARD_POSITION;
					cameraCapturing = true;
					//it is valid to automatically mark they've left if you use the camera control buttons
					if(hereRadiobutton.Checked)	setPresence(true); else  setPresence(false);
					awarenessTimer.Start();
					awarenessTimer_Tick(null,null);//run another timer tick so we can update our actualMedia as we are now back capturing.
					break;
				default:
					System.Console.WriteLine("setCamera default switch statement");
					break;
			}

			// This write is made whether or not the connection is open.
			if(cameraCapturing)SD["/ServerCameraCapturing"] = true;
			else SD["/ServerCameraCapturing"] = false;

			checkPresence();


		}
		
		private void rfid1_Tag(object sender, MeldaRel.SharedPhidgets.RFIDTagEventArgs e) {
			// checkRFID is not cleared here, so each later tag replaces the name until setPresence
			// runs again.
			if(checkRFID) {
				System.Console.WriteLine("Checking RFID");
				if(SD.Contains("/TwinMediaRFIDS/"+e.Tag)) {
					// A tag is resolved through the shared key /TwinMediaRFIDS/ followed by the
					// tag; an unknown tag gives "Visitor".
					visitorRFIDName = SD["/TwinMediaRFIDS/"+e.Tag].ToString();
				} else {
					visitorRFIDName = "Visitor";
				}
				visitorTextBox.Text = visitorRFIDName;
				SD["/ServerCallerID"] = visitorRFIDName;
			}
		}

		private void visitorTextBox_TextChanged(object sender, System.EventArgs e) {
			// Assigning "--" re-enters this handler, so "--" is published twice; the radio handler
			// also calls it with null arguments.
			if(visitorTextBox.Text.Length == 0) visitorTextBox.Text = "--";
			SD["/ServerCallerID"] = visitorTextBox.Text;
		}

		/// <summary>
		/// Both radio buttons share this handler, which dispatches on their Text. The button losing
		/// its check also raises it, fails the Checked test and is ignored.
		/// </summary>
		private void presenceRadioGroup_CheckedChanged(object sender, System.EventArgs e) {
			RadioButton radioButton = (RadioButton) sender;
			if (radioButton.Text.Equals("Here") && radioButton.Checked) {
				hereRadiobutton.Font = new System.Drawing.Font(hereRadiobutton.Font, System.Drawing.FontStyle.Bold);
				notHereRadiobutton.Font = new System.Drawing.Font(notHereRadiobutton.Font, System.Drawing.FontStyle.Regular);
				setPresence(true);
				checkPresence();
				label1.Enabled = true;
				visitorTextBox.Enabled = true;
				// Republishes the current text as the caller ID once the box is enabled.
				visitorTextBox_TextChanged(null, null);
			} else if(radioButton.Text.Equals("Not Here") && radioButton.Checked) {
				notHereRadiobutton.Font = new System.Drawing.Font(notHereRadiobutton.Font, System.Drawing.FontStyle.Bold);
				hereRadiobutton.Font = new System.Drawing.Font(hereRadiobutton.Font, System.Drawing.FontStyle.Regular);
				setPresence(false);
				checkPresence();
				label1.Enabled = false;
				visitorTextBox.Enabled = false;
				// This raises visitorTextBox_TextChanged, which publishes "--" as the caller ID.
				visitorTextBox.Text = "--";
			}
		}

		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.connectionManager1 = new MeldaRel.SharedPhidgets.ConnectionManager(this.components);
			this.interfaceKit1 = new MeldaRel.SharedPhidgets.InterfaceKit(this.components);
			this.servo1 = new MeldaRel.SharedPhidgets.Servo(this.components);
			this.cameraControlGroupBox = new System.Windows.Forms.GroupBox();
			this.recordingLabel = new System.Windows.Forms.Label();
			this.mirrorDisplay = new System.Windows.Forms.PictureBox();
			this.stopButton = new System.Windows.Forms.Button();
			this.actualDisplay = new System.Windows.Forms.PictureBox();
			this.playButton = new System.Windows.Forms.Button();
            this.rfid1 = new MeldaRel.SharedPhidgets.RFID(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.videoDisplay = new System.Windows.Forms.PictureBox();
            this.hereRadiobutton = new System.Windows.Forms.RadioButton();
            this.notHereRadiobutton = new System.Windows.Forms.RadioButton();
            this.visitorTextBox = new System.Windows.Forms.TextBox();
            this.cameraControlGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mirrorDisplay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.actualDisplay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.videoDisplay)).BeginInit();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2.Location = new System.Drawing.Point(73, 141);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(66, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "camera feed";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label3.Location = new System.Drawing.Point(237, 141);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "sent frame";
            // 
            // connectionManager1
            // 
            this.connectionManager1.SharedDictionaryURL = "tcp://localhost:sp";
            // 
            // interfaceKit1
            // 
            this.interfaceKit1.AutoAttach = true;
            this.interfaceKit1.PhidgetDevice = null;
            // 
            // servo1
            // 
            this.servo1.AutoAttach = true;
            this.servo1.PhidgetDevice = null;
            // 
            // cameraControlGroupBox
            // 
            this.cameraControlGroupBox.Controls.Add(this.recordingLabel);
            this.cameraControlGroupBox.Controls.Add(this.mirrorDisplay);
            this.cameraControlGroupBox.Controls.Add(this.label3);
            this.cameraControlGroupBox.Controls.Add(this.stopButton);
            this.cameraControlGroupBox.Controls.Add(this.label2);
            this.cameraControlGroupBox.Controls.Add(this.actualDisplay);
            this.cameraControlGroupBox.Controls.Add(this.playButton);
            this.cameraControlGroupBox.Location = new System.Drawing.Point(12, 305);
            this.cameraControlGroupBox.Name = "cameraControlGroupBox";
            this.cameraControlGroupBox.Size = new System.Drawing.Size(360, 209);
            this.cameraControlGroupBox.TabIndex = 13;
            this.cameraControlGroupBox.TabStop = false;
            this.cameraControlGroupBox.Text = "Camera Controls";
            // 
            // recordingLabel
            // 
            this.recordingLabel.AutoSize = true;
            this.recordingLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.recordingLabel.ForeColor = System.Drawing.Color.Black;
            this.recordingLabel.Location = new System.Drawing.Point(174, 172);
            this.recordingLabel.Name = "recordingLabel";
            this.recordingLabel.Size = new System.Drawing.Size(107, 24);
            this.recordingLabel.TabIndex = 13;
            this.recordingLabel.Text = "Recording";
            // 
            // mirrorDisplay
            // 
            this.mirrorDisplay.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.mirrorDisplay.Location = new System.Drawing.Point(22, 18);
            this.mirrorDisplay.Name = "mirrorDisplay";
            this.mirrorDisplay.Size = new System.Drawing.Size(160, 120);
            this.mirrorDisplay.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.mirrorDisplay.TabIndex = 2;
            this.mirrorDisplay.TabStop = false;
            // 
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Image = global::VideoChat.Properties.Resources.stop;
            this.stopButton.Location = new System.Drawing.Point(316, 169);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(28, 27);
            this.stopButton.TabIndex = 12;
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(stopButton_Click);
            // 
            // actualDisplay
            // 
            this.actualDisplay.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.actualDisplay.Location = new System.Drawing.Point(185, 18);
            this.actualDisplay.Name = "actualDisplay";
            this.actualDisplay.Size = new System.Drawing.Size(160, 120);
            this.actualDisplay.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.actualDisplay.TabIndex = 7;
            this.actualDisplay.TabStop = false;
            // 
            // playButton
            // 
            this.playButton.Enabled = false;
            this.playButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.playButton.Image = global::VideoChat.Properties.Resources.play;
            this.playButton.Location = new System.Drawing.Point(287, 169);
            this.playButton.Name = "playButton";
            this.playButton.Size = new System.Drawing.Size(27, 27);
            this.playButton.TabIndex = 11;
            this.playButton.UseVisualStyleBackColor = true;
            this.playButton.Click += new System.EventHandler(playButton_Click);
            // 
            // rfid1
            // 
            this.rfid1.AutoAttach = true;
            this.rfid1.DelayTime = ((float)(1));
            this.rfid1.PhidgetDevice = null;
            this.rfid1.UseDelayTime = false;
            this.rfid1.Tag += new MeldaRel.SharedPhidgets.RFIDTagEventHandler(this.rfid1_Tag);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(33, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(66, 16);
            this.label1.TabIndex = 15;
            this.label1.Text = "You are:";
            // 
            // videoDisplay
            // 
            this.videoDisplay.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.videoDisplay.Location = new System.Drawing.Point(36, 60);
            this.videoDisplay.Name = "videoDisplay";
            this.videoDisplay.Size = new System.Drawing.Size(320, 240);
            this.videoDisplay.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.videoDisplay.TabIndex = 0;
            this.videoDisplay.TabStop = false;
            // 
            // hereRadiobutton
            // 
            this.hereRadiobutton.AutoSize = true;
            this.hereRadiobutton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.hereRadiobutton.Location = new System.Drawing.Point(284, 17);
            this.hereRadiobutton.Name = "hereRadiobutton";
            this.hereRadiobutton.Size = new System.Drawing.Size(56, 20);
            this.hereRadiobutton.TabIndex = 16;
            this.hereRadiobutton.TabStop = true;
            this.hereRadiobutton.Text = "Here";
            this.hereRadiobutton.UseVisualStyleBackColor = true;
            this.hereRadiobutton.CheckedChanged += new System.EventHandler(this.presenceRadioGroup_CheckedChanged);
            // 
            // notHereRadiobutton
            // 
            this.notHereRadiobutton.AutoSize = true;
            this.notHereRadiobutton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.notHereRadiobutton.Location = new System.Drawing.Point(284, 35);
            this.notHereRadiobutton.Name = "notHereRadiobutton";
            this.notHereRadiobutton.Size = new System.Drawing.Size(80, 20);
            this.notHereRadiobutton.TabIndex = 17;
            this.notHereRadiobutton.TabStop = true;
            this.notHereRadiobutton.Text = "Not Here";
            this.notHereRadiobutton.UseVisualStyleBackColor = true;
            this.notHereRadiobutton.CheckedChanged += new System.EventHandler(this.presenceRadioGroup_CheckedChanged);
            // 
            // visitorTextBox
            // 
            this.visitorTextBox.Location = new System.Drawing.Point(99, 33);
            this.visitorTextBox.Name = "visitorTextBox";
            this.visitorTextBox.Size = new System.Drawing.Size(173, 20);
            this.visitorTextBox.TabIndex = 18;
            this.visitorTextBox.TextChanged += new System.EventHandler(this.visitorTextBox_TextChanged);
            // 
            // VideoChatSchool
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(385, 526);
            this.Controls.Add(this.visitorTextBox);
            this.Controls.Add(this.notHereRadiobutton);
            this.Controls.Add(this.hereRadiobutton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cameraControlGroupBox);
            this.Controls.Add(this.videoDisplay);
            this.Name = "VideoChatSchool";
            this.Text = "Twinned Media Viewer: SCHOOL";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.VideoChatSchool_FormClosing);
            this.cameraControlGroupBox.ResumeLayout(false);
            this.cameraControlGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mirrorDisplay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.actualDisplay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.videoDisplay)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
		}
		#endregion
	}
}
