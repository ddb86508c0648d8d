<?xml version="1.0" encoding="utf-8"?>
<MtdValues xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
  <List>
    <MtdValue>
      <Name>[设置压力]</Name>
      <Time>0</Time>
      <Context />
      <Params>
        <ParamValue><Name>压力</Name><Value xsi:type="xsd:double">0.0</Value></ParamValue>
      </Params>
    </MtdValue>
    <MtdValue>
      <Name>[测试架加热]</Name>
      <Time>0.1</Time>
      <Context />
      <Params>
        <ParamValue><Name>开关</Name><Value xsi:type="xsd:boolean">false</Value></ParamValue>
      </Params>
    </MtdValue>
  </List>
</MtdValues>
