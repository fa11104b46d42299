using CalroVex.VideoCapture;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace CalroVex.Mercury.General
{
  partial class CameraPanel
  {
    private System.ComponentModel.IContainer components;

    #region Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CalroVex.Mercury.General.CameraPanel));
      videoControlP = new System.Windows.Forms.Panel();
      panel1 = new System.Windows.Forms.Panel();
      mercurylivePanel = new System.Windows.Forms.Panel();
      panelCameraSettings = new System.Windows.Forms.TableLayoutPanel();
      flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
      label1 = new System.Windows.Forms.Label();
      cameraName = new System.Windows.Forms.Label();
      panel2 = new System.Windows.Forms.Panel();
      flowLayoutPanel3 = new System.Windows.Forms.FlowLayoutPanel();
      buttonSelectCamera = new System.Windows.Forms.Button();
      buttonConfigureCamera = new System.Windows.Forms.Button();
      checkBoxShowSettings = new System.Windows.Forms.CheckBox();
      toolTip1 = new System.Windows.Forms.ToolTip(components);
      mercurylivePanel.SuspendLayout();
      panelCameraSettings.SuspendLayout();
      flowLayoutPanel1.SuspendLayout();
      panel2.SuspendLayout();
      flowLayoutPanel3.SuspendLayout();
      SuspendLayout();
      // 
      // videoControlP
      // 
      resources.ApplyResources(videoControlP, "videoControlP");
      videoControlP.Name = "videoControlP";
      // 
      // panel1
      // 
      resources.ApplyResources(panel1, "panel1");
      panel1.Name = "panel1";
      // 
      // mercurylivePanel
      // 
      resources.ApplyResources(mercurylivePanel, "mercurylivePanel");
      mercurylivePanel.BackColor = System.Drawing.Color.Transparent;
      mercurylivePanel.Controls.Add(panelCameraSettings);
      mercurylivePanel.Controls.Add(checkBoxShowSettings);
      mercurylivePanel.Controls.Add(videoControlP);
      mercurylivePanel.Name = "mercurylivePanel";
      mercurylivePanel.SizeChanged += OnVideoPanelSizeChanged;
      mercurylivePanel.VisibleChanged += OnVisibleChanged;
      // 
      // panelCameraSettings
      // 
      resources.ApplyResources(panelCameraSettings, "panelCameraSettings");
      panelCameraSettings.Controls.Add(flowLayoutPanel1, 0, 0);
      panelCameraSettings.Controls.Add(panel2, 0, 3);
      panelCameraSettings.Name = "panelCameraSettings";
      // 
      // flowLayoutPanel1
      // 
      resources.ApplyResources(flowLayoutPanel1, "flowLayoutPanel1");
      flowLayoutPanel1.Controls.Add(label1);
      flowLayoutPanel1.Controls.Add(cameraName);
      flowLayoutPanel1.Name = "flowLayoutPanel1";
      // 
      // label1
      // 
      resources.ApplyResources(label1, "label1");
      label1.Name = "label1";
      // 
      // cameraName
      // 
      resources.ApplyResources(cameraName, "cameraName");
      cameraName.Name = "cameraName";
      // 
      // panel2
      // 
      resources.ApplyResources(panel2, "panel2");
      panel2.Controls.Add(flowLayoutPanel3);
      panel2.Name = "panel2";
      // 
      // flowLayoutPanel3
      // 
      resources.ApplyResources(flowLayoutPanel3, "flowLayoutPanel3");
      flowLayoutPanel3.Controls.Add(buttonSelectCamera);
      flowLayoutPanel3.Controls.Add(buttonConfigureCamera);
      flowLayoutPanel3.Name = "flowLayoutPanel3";
      // 
      // buttonSelectCamera
      // 
      resources.ApplyResources(buttonSelectCamera, "buttonSelectCamera");
      buttonSelectCamera.Name = "buttonSelectCamera";
      toolTip1.SetToolTip(buttonSelectCamera, resources.GetString("buttonSelectCamera.ToolTip"));
      buttonSelectCamera.UseVisualStyleBackColor = true;
      buttonSelectCamera.Click += SelectDeviceButtonClick;
      // 
      // buttonConfigureCamera
      // 
      resources.ApplyResources(buttonConfigureCamera, "buttonConfigureCamera");
      buttonConfigureCamera.Name = "buttonConfigureCamera";
      toolTip1.SetToolTip(buttonConfigureCamera, resources.GetString("buttonConfigureCamera.ToolTip"));
      buttonConfigureCamera.UseVisualStyleBackColor = true;
      buttonConfigureCamera.Click += CameraSettingsButtonClick;
      // 
      // checkBoxShowSettings
      // 
      resources.ApplyResources(checkBoxShowSettings, "checkBoxShowSettings");
      checkBoxShowSettings.BackColor = SystemColors.GradientInactiveCaption;
      checkBoxShowSettings.Checked = true;
      checkBoxShowSettings.CheckState = CheckState.Checked;
      checkBoxShowSettings.Name = "checkBoxShowSettings";
      checkBoxShowSettings.UseVisualStyleBackColor = false;
      checkBoxShowSettings.CheckedChanged += CheckBoxShowSettingsCheckedChanged;
      // 
      // CameraPanel
      // 
      resources.ApplyResources(this, "$this");
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      BackColor = SystemColors.Window;
      Controls.Add(mercurylivePanel);
      Name = KeyStr;
      mercurylivePanel.ResumeLayout(false);
      mercurylivePanel.PerformLayout();
      panelCameraSettings.ResumeLayout(false);
      panelCameraSettings.PerformLayout();
      flowLayoutPanel1.ResumeLayout(false);
      flowLayoutPanel1.PerformLayout();
      panel2.ResumeLayout(false);
      panel2.PerformLayout();
      flowLayoutPanel3.ResumeLayout(false);
      flowLayoutPanel3.PerformLayout();
      ResumeLayout(false);
      PerformLayout();
    }

    private System.Windows.Forms.Panel videoControlP;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Panel mercurylivePanel;
    private System.Windows.Forms.ToolTip toolTip1;
    private System.Windows.Forms.CheckBox checkBoxShowSettings;
    private System.Windows.Forms.Button buttonConfigureCamera;
    private System.Windows.Forms.Button buttonSelectCamera;
    private TableLayoutPanel panelCameraSettings;
    private Label cameraName;
    private Label label1;
    private FlowLayoutPanel flowLayoutPanel1;
    private Panel panel2;
    private FlowLayoutPanel flowLayoutPanel3;

    #endregion Form Designer generated code
  }
}
