/*
 * Message with a string payload. Its constructor sets the numeric message type by grouping
 * operation codes: the unknown-error code maps to error; device, permission, signal, clipboard,
 * field-range and storage problems map to warning; the connect, find and get-service steps map to
 * info; and the two success codes map to success. The code itself is stored as MessageCode.
 */
using System.Text.Json.Serialization;
using static TraceTrainerNet8.Commons.MetaData;

namespace TraceTrainerNet8.Models;
public class SimpleMessage : IMessage<string>{

  [JsonPropertyName("MessageType")] 
  public int MessageType { get; set; }

  [JsonPropertyName("MessageCategory")] 
  public string MessageCategory => "SimpleMessage";
  [JsonPropertyName("MessageCode")] 
  public int MessageCode { get; set; } = 1;
  [JsonPropertyName("AdditionalMessage")] 
  public List<string> AdditionalMessage { get; set; } = []; 

  
  public SimpleMessage(OperationCode messageCode, string? exMsg = null)
  {
    // The optional text becomes the only entry in AdditionalMessage; null leaves the list empty.
    if(exMsg != null){
      AdditionalMessage.Add(exMsg);
    }
    Commons.MetaData.MessageType type;
    switch (messageCode)
    {
      case (OperationCode.未知错误):
        type = Commons.MetaData.MessageType.error;
        break;

      case (OperationCode.分享失败可能是权限不足):
      case (OperationCode.剪贴板无数据):
      case (OperationCode.剪贴板数据错误):
      case (OperationCode.蓝牙功能未开启):
      case (OperationCode.设备不支持蓝牙低功耗):
      case (OperationCode.程序没有访问蓝牙权限):
      case (OperationCode.找不到设备可能是信号不好):
      case (OperationCode.访问超时可能是信号不好):
      case (OperationCode.获取服务失败可能是信号不好):
      case (OperationCode.蓝牙功能超时):
      case (OperationCode.手机GPS无数据):
      case (OperationCode.手机GPS功能未开启或权限不足):
      case (OperationCode.传输超时可能是蓝牙信号不好或干扰):
      case (OperationCode.场地太小):
      case (OperationCode.记录超出场地范围):
      case (OperationCode.无法删除已经加入战术的记录):
      case (OperationCode.修改程序配置出错可能是没有存储权限):
      case (OperationCode.剪贴板中没有正确的地图信息):
      case (OperationCode.修改失败可能是系统内存不足或权限不足):
      case (OperationCode.蓝牙扫描意外终止):
      case (OperationCode.蓝牙连接意外终止):
      case (OperationCode.坐标点获取失败请排查设备连接问题):
      case (OperationCode.读取记录失败可能是设备内存不足或权限不足):
      case (OperationCode.连续传输失败可能是信号干扰或设备电量过低):
      case (OperationCode.请求意外失败请检查设备状态如电量是否充足):
      case (OperationCode.蓝牙操作意外终止可能是权限不足):
        type = Commons.MetaData.MessageType.warning;
        break;

      case (OperationCode.连接设备):
      case (OperationCode.查找设备):
      case (OperationCode.获取服务):
        type = Commons.MetaData.MessageType.info;
        break;

      case (OperationCode.成功):
      case (OperationCode.记录存在场地范围):
        type = Commons.MetaData.MessageType.success;
        break;
        
      // Any code not listed here falls back to info, so a code needs its own case to be shown as a
      // warning or an error.
      default:
        type = Commons.MetaData.MessageType.info;
        break;      
    }
    MessageType = (int)type;
    // Replaces the default code of 1 with the enum's numeric value.
    MessageCode = (int)messageCode;
  }


 /// <summary>
 /// Leaves MessageType at 0, MessageCode at 1 and the list empty.
 /// </summary>
 public SimpleMessage()
  {
  }
}
