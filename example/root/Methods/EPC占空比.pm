<?xml version="1.0" encoding="utf-8"?>
<MtdValues xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
  <List>
    <MtdValue>
      <Name>[检查EPC占空比]</Name>
      <Time>0</Time>
      <Context />
      <Params>
        <ParamValue><Name>参数1</Name><Value xsi:type="xsd:string">EPC占空比</Value></ParamValue>
        <ParamValue><Name>参数2</Name><Value xsi:type="xsd:string">50</Value></ParamValue>
      </Params>
    </MtdValue>
  </List>
</MtdValues>
