<?xml version="1.0" encoding="utf-8"?>
<MtdValues xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
  <List>
    <MtdValue>
      <Name>[测试仪器状态]</Name>
      <Time>0</Time>
      <Context />
      <Params>
        <ParamValue><Name>参数1</Name><Value xsi:type="xsd:string"></Value></ParamValue>
        <ParamValue><Name>参数2</Name><Value xsi:type="xsd:string"></Value></ParamValue>
      </Params>
    </MtdValue>
    <MtdValue>
      <Name>[获取数据]</Name>
      <Time>0.1</Time>
      <Context />
      <Params>
        <ParamValue><Name>参数1</Name><Value xsi:type="xsd:string">进样口压力</Value></ParamValue>
        <ParamValue><Name>参数2</Name><Value xsi:type="xsd:string">进样口压力</Value></ParamValue>
      </Params>
    </MtdValue>
    <MtdValue>
      <Name>[对比数值]</Name>
      <Time>0.2</Time>
      <Context />
      <Params>
        <ParamValue><Name>参数1</Name><Value xsi:type="xsd:string">进样口压力</Value></ParamValue>
        <ParamValue><Name>参数2</Name><Value xsi:type="xsd:string">&lt;TSEPC0001&gt;</Value></ParamValue>
      </Params>
    </MtdValue>
    <MtdValue>
      <Name>[测试记录]</Name>
      <Time>0.3</Time>
      <Context />
      <Params>
        <ParamValue><Name>参数1</Name><Value xsi:type="xsd:string">EPC读数</Value></ParamValue>
        <ParamValue><Name>参数2</Name><Value xsi:type="xsd:string">进样口压力</Value></ParamValue>
      </Params>
    </MtdValue>
    <MtdValue>
      <Name>[保存变量]</Name>
      <Time>0.4</Time>
      <Context />
      <Params>
        <ParamValue><Name>参数1</Name><Value xsi:type="xsd:string">进样口EPC,进样口压力</Value></ParamValue>
        <ParamValue><Name>参数2</Name><Value xsi:type="xsd:string">TSEPC0001</Value></ParamValue>
      </Params>
    </MtdValue>
    <MtdValue>
      <Name>[设置压力]</Name>
      <Time>0.5</Time>
      <Context />
      <Params>
        <ParamValue><Name>压力</Name><Value xsi:type="xsd:double">100.2</Value></ParamValue>
      </Params>
    </MtdValue>
  </List>
</MtdValues>
